/*
 * Builds one AutoMapper configuration in a static constructor and exposes the resulting mapper
 * through a static read-only field. The configuration registers maps from SharePoint client types
 * to the application's own types: fields, field types, choices, lists, users, groups, profile
 * properties, field values and time-zone information. It also maps a user token entity, and maps
 * permission kinds in both directions.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Services.OAuth2;
using AutoMapper;
using SPMapping = Zenlatro.Interchange.Core.Enums;
using SP = Microsoft.SharePoint.Client;
using SPInfo = Zenlatro.Interchange.Core.Entities;


namespace Zenlatro.Interchange.Services
{
    internal class AutoMapperConfig
    {
        /// <summary>
        /// Assigned once by the static constructor, so every caller shares the same mapper
        /// instance.
        /// </summary>
        public static readonly IMapper AkMapper;

        static AutoMapperConfig()
        {
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<UserTokenEntity, UserToken>();
                // Interchange SharePoint Mappings:
                cfg.CreateMap<SP.Field, SPInfo.SPPropertyInfo>();
                cfg.CreateMap<SP.FieldType, Zenlatro.Common.Enums.MappingFieldType>();
                cfg.CreateMap<SP.FieldChoice, MappingFieldChoice>();
                cfg.CreateMap<SP.PermissionKind, SPMapping.MappingPermissionKind>();
                cfg.CreateMap<SPMapping.MappingPermissionKind, SP.PermissionKind>();
                cfg.CreateMap<SP.List, SPInfo.ListSettings>();
                cfg.CreateMap<SP.User, MappingUser>();
                cfg.CreateMap<SP.Group, MappingGroup>();
                // The three ForMember calls map members of the same name on each side; members not
                // listed are still matched by AutoMapper's default name convention.
                cfg.CreateMap<SP.UserProfiles.PersonProperties, MappingPersonProperties>()
                .ForMember(x => x.DisplayName, opt => opt.MapFrom(src => src.DisplayName))
                .ForMember(x => x.PictureUrl, opt => opt.MapFrom(src => src.PictureUrl))
                .ForMember(x => x.UserProfileProperties, opt => opt.MapFrom(src => src.UserProfileProperties));
                cfg.CreateMap<SP.FieldUserValue, MappingFieldUserValue>();
                cfg.CreateMap<SP.FieldUrlValue, MappingFieldUrlValue>();
                cfg.CreateMap<SP.FieldLookupValue, MappingFieldLookupValue>();
                cfg.CreateMap<SP.TimeZoneInformation, TimeZoneInformation>();
            });
            AkMapper = config.CreateMapper();
        }

        /// <summary>
        /// Empty on purpose: calling it touches the class, which by C# rules runs the static
        /// constructor, so the mapper is built at a point the caller chooses.
        /// </summary>
        internal static void Configure()
        {
        }
    }
}
