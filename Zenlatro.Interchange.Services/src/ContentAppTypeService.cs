/*
 * Lists content app types by joining one entry per AppType enum member with the entries from
 * ContentAppFactory; saving and deleting throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;

namespace Zenlatro.Interchange.Services
{
    public class ContentAppTypeService : IContentAppTypeService
    {
        /// <summary>
        /// Method to Get All ContentAppTypes
        /// </summary>
        /// <returns></returns>
        public List<ContentAppTypeResponse> GetAll()
        {
            // Filled step by step. On an exception, the error is logged and whatever was added is
            // returned. If only the factory call fails, the enum entries are already in the list.
            List<ContentAppTypeResponse> appTypeResponses = new List<ContentAppTypeResponse>();

            try
            {
                List<ContentAppTypeResponse> systemContentAppTypes = new List<ContentAppTypeResponse>();
                var data = Enum.GetValues(typeof(AppType)).Cast<AppType>();
                foreach (var type in data)
                {
                    // Every enum-derived entry gets AppType 0 and takes its Name from the enum
                    // member's name.
                    systemContentAppTypes.Add(new ContentAppTypeResponse
                    {
                        AppType = 0,
                        Name = type.ToString()
                    });
                }
                appTypeResponses.AddRange(systemContentAppTypes);
                appTypeResponses.AddRange(ContentAppFactory.GetContentApps());
            }
            catch (Exception exception)
            {
                TraceEvents.Log.Error(exception);
            }

            return appTypeResponses;
        }

        public void Save()
        {
            throw new NotSupportedException();
        }

        public void Delete()
        {
            throw new NotSupportedException();
        }
    }
}
