// Stand-in for Azure.ResourceManager.Dns (not served): the DNS zone and TXT/CNAME record-set members the code calls, sent as Resource Manager REST requests through the ArmClient's own pipeline.
using System.Text.Json;
using Azure.Core;
using Azure.ResourceManager.Dns.Models;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.Dns
{
    public static class DnsExtensions
    {
        /// <summary>
        /// Unlike the SDK, which reads the zone and fills its Data, this stub only sends a GET to
        /// check that the zone exists and returns a resource with no zone data.
        /// </summary>
        public static async Task<Response<DnsZoneResource>> GetDnsZoneAsync(this ResourceGroupResource resourceGroup, string zoneName, CancellationToken cancellationToken = default)
        {
            var zone = new DnsZoneResource(resourceGroup.GetCachedClient(client => client), new ResourceIdentifier($"{resourceGroup.Id}/providers/Microsoft.Network/dnsZones/{zoneName}"));
            return Response.FromValue(zone, await zone.SendAsync(RequestMethod.Get, zone.Id.ToString(), null, cancellationToken));
        }
    }

    public class DnsZoneResource : ArmResource
    {
        internal DnsZoneResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }

        public DnsTxtRecordCollection GetDnsTxtRecords() => new(this);

        public DnsCnameRecordCollection GetDnsCnameRecords() => new(this);

        internal async Task<Response> SendAsync(RequestMethod method, string path, object body, CancellationToken cancellationToken)
        {
            using var message = Pipeline.CreateMessage();
            message.Request.Method = method;
            message.Request.Uri.Reset(new Uri(Endpoint, path + "?api-version=2018-05-01"));
            message.Request.Headers.Add("Accept", "application/json");
            if (body != null)
            {
                message.Request.Headers.Add("Content-Type", "application/json");
                message.Request.Content = RequestContent.Create(JsonSerializer.SerializeToUtf8Bytes(body));
            }
            await Pipeline.SendAsync(message, cancellationToken);
            return message.Response.IsError ? throw new RequestFailedException(message.Response) : message.Response;
        }
    }

    public class DnsTxtRecordCollection
    {
        private readonly DnsZoneResource _zone;
        internal DnsTxtRecordCollection(DnsZoneResource zone) => _zone = zone;

        /// <summary>
        /// The SDK returns an ArmOperation for the record set resource; this stub ignores waitUntil
        /// and returns the raw response of one PUT.
        /// </summary>
        public Task<Response> CreateOrUpdateAsync(WaitUntil waitUntil, string recordSetName, DnsTxtRecordData data, CancellationToken cancellationToken = default)
            => _zone.SendAsync(RequestMethod.Put, $"{_zone.Id}/{DnsRecordType.TXT}/{Uri.EscapeDataString(recordSetName)}",
                new { properties = new { TTL = data.TtlInSeconds, TXTRecords = data.DnsTxtRecords.Select(r => new { value = r.Values }) } }, cancellationToken);
    }

    public class DnsCnameRecordCollection
    {
        private readonly DnsZoneResource _zone;
        internal DnsCnameRecordCollection(DnsZoneResource zone) => _zone = zone;

        /// <summary>
        /// As with TXT records, waitUntil is ignored and the raw PUT response is returned instead
        /// of an ArmOperation.
        /// </summary>
        public Task<Response> CreateOrUpdateAsync(WaitUntil waitUntil, string recordSetName, DnsCnameRecordData data, CancellationToken cancellationToken = default)
            => _zone.SendAsync(RequestMethod.Put, $"{_zone.Id}/{DnsRecordType.CNAME}/{Uri.EscapeDataString(recordSetName)}",
                new { properties = new { TTL = data.TtlInSeconds, CNAMERecord = new { cname = data.Cname } } }, cancellationToken);
    }

    public class DnsTxtRecordData
    {
        public long? TtlInSeconds { get; set; }
        public IList<DnsTxtRecordInfo> DnsTxtRecords { get; } = new List<DnsTxtRecordInfo>();
    }

    public class DnsCnameRecordData
    {
        public long? TtlInSeconds { get; set; }
        public string Cname { get; set; }
    }
}

namespace Azure.ResourceManager.Dns.Models
{
    public enum DnsRecordType { TXT, CNAME }

    public class DnsTxtRecordInfo
    {
        public IList<string> Values { get; } = new List<string>();
    }
}
