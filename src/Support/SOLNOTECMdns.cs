/*
 * Finds the instances of an mDNS service type by listening on IPv4 for a fixed time and then
 * matching the records it heard. Browse blocks its caller for the whole wait. It collects every
 * answer and additional record from the receive threads into one list, and gather then follows
 * each PTR record to its SRV, A and TXT records. Dispose releases the MulticastService the last
 * Browse left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Makaretu.Dns;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A service instance found by an mDNS browse.
    /// </summary>
    public class SOLNOTECMdnsService
    {
        /// <summary>
        /// First label of the PTR target, so the service type and .local part are left off.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// IPv4 address, as text.
        /// </summary>
        public string Address { get; set; } = string.Empty;

        public int Port { get; set; } = 0;

        /// <summary>
        /// TXT records, key and value.
        /// </summary>
        public Dictionary<string, string> Txt { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Browses mDNS (multicast DNS) for the instances of a service.
    /// </summary>
    public class SOLNOTECMdns : IDisposable
    {
        #region Events

        /// <summary>
        /// Trace output.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Exceptions, with the place they were caught.
        /// </summary>
        public Action<string, Exception> onException;

        #endregion

        #region Members

        /// <summary>
        /// Kept between calls so that Dispose can release it; each Browse disposes the previous one
        /// first.
        /// </summary>
        private MulticastService multicast;

        #endregion

        #region Methods

        /// <summary>
        /// Asks for service on the multicast interfaces for seconds and gathers the answers.
        /// </summary>
        /// <param name="service">service type, e.g. "_http._tcp"</param>
        /// <param name="seconds">how long to listen for answers</param>
        public List<SOLNOTECMdnsService> Browse(string service, int seconds)
        {
            onConsole?.Invoke($"SOLNOTECMdns Browse {service} {seconds}");
            var query = new DomainName(service + ".local");
            var records = new List<ResourceRecord>();
            try
            {
                multicast?.Dispose();
                multicast = new MulticastService() { UseIpv6 = false };
                // Answers arrive on the service's threads while this thread sleeps, so every use
                // of records takes its lock.
                multicast.AnswerReceived += (sender, e) =>
                {
                    lock (records)
                    {
                        records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                    }
                };
                // The query is sent from this handler as interfaces are found after Start, not
                // before listening begins.
                multicast.NetworkInterfaceDiscovered += (sender, e) => multicast.SendQuery(query, type: DnsType.PTR);
                multicast.Start();
                Thread.Sleep(seconds * 1000);
                multicast.Stop();
            }
            catch (Exception e)
            {
                // The failure is reported, and whatever records had already arrived are still
                // gathered, so the result may be partial or empty.
                onException?.Invoke("SOLNOTECMdns Browse", e);
            }
            lock (records)
            {
                return gather(query, records.ToList());
            }
        }

        public void Dispose()
        {
            multicast?.Dispose();
            multicast = null;
        }

        private List<SOLNOTECMdnsService> gather(DomainName query, List<ResourceRecord> records)
        {
            var found = new List<SOLNOTECMdnsService>();
            // Only PTR records owned by the queried name count, and Distinct keeps an instance
            // that was answered several times from appearing twice.
            foreach (var instance in records.OfType<PTRRecord>().Where(r => r.Name == query).Select(r => r.DomainName).Distinct())
            {
                var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                if (srv == null)
                {
                    // Without an SRV record there is no port or host, so the instance is left out.
                    continue;
                }
                // The address may be missing; the entry is then still added with an empty Address.
                var address = records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target && r.Address.AddressFamily == AddressFamily.InterNetwork);
                var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string s in records.OfType<TXTRecord>().Where(r => r.Name == instance).SelectMany(r => r.Strings))
                {
                    int equals = s.IndexOf('=');
                    // Each string splits at its first '=': "a=b=c" gives a → "b=c" and "flag"
                    // gives flag → empty. Keys ignore case, and a later string with the same key
                    // overwrites the earlier one.
                    txt[equals < 0 ? s : s.Substring(0, equals)] = equals < 0 ? string.Empty : s.Substring(equals + 1);
                }
                onConsole?.Invoke($"SOLNOTECMdns found {instance} at {address?.Address}:{srv.Port}");
                found.Add(new SOLNOTECMdnsService()
                {
                    Name = instance.Labels[0],
                    Address = address?.Address.ToString() ?? string.Empty,
                    Port = srv.Port,
                    Txt = txt,
                });
            }
            return found;
        }

        #endregion
    }
}
