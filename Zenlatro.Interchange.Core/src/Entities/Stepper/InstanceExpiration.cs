using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Enums;
using System;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
    /// <summary>
    /// For instances using expiration (use is optional):
    /// Expiration declarations rules:
    ///  - OpenExpiresDays > 0 : open instance will expire # number of days after applications's invite/acceptance time.  
    ///     When open instance expires it will be closeded and time closed will also be advances (ie, close date now equals4 expire date).
    ///  - ClosedExpiresDays > 0 : closed instance will expire # number of days after close time.  Delete instance on expiration
    /// </summary>
    public class InstanceExpiration
    {
        /// <summary>
        /// UInt16 caps each period at 65535 days, and zero turns that expiration off.
        /// </summary>
        public UInt16 OpenExpiresDays { get; set; }
        public UInt16 ClosedExpiresDays { get; set; }

        /// <summary>
        /// Each check is independent, so an instance may use open expiration, closed expiration,
        /// both or neither.
        /// </summary>
        public bool UsesOpenExpiration()
        { return this.OpenExpiresDays > 0; }

        public bool UsesClosedExpiration()
        { return this.ClosedExpiresDays > 0; }
    }
}
