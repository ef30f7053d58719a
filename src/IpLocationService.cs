/*
 * Wraps an ip2region Searcher so callers get a region string for an IP address.
 */
using IP2Region.Net.XDB;

namespace JalsaVio
{
    /// <summary>
    /// IP 归属地查询：结果为 "中文地区|English region"
    /// </summary>
    public class IpLocationService
    {
        private readonly Searcher _searcher;

        public IpLocationService(string dbPath, CachePolicy cachePolicy)
        {
            _searcher = new Searcher(cachePolicy, dbPath);
        }

        public string GetLocationByIp(string ip)
        {
            // A miss returns the same two-part form, so splitting the result on '|' still yields
            // indexes 0 and 1.
            return _searcher.Search(ip) ?? "未知|Unknown";
        }
    }
}
