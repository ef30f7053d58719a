// Stand-in for the IP2Region.Net library (not served by any registry here). Its ip2region.xdb is
// a plain text file of lines "firstIPv4|lastIPv4|region text"; Search gives the region text of the
// first range that holds the address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using IP2Region.Net.Abstractions;

namespace IP2Region.Net.Abstractions
{
    public interface ISearcher
    {
        string? Search(string ipStr);
    }
}

namespace IP2Region.Net.XDB
{
    /// <summary>Content reads the whole file once; File reads it again on each search.</summary>
    public enum CachePolicy { Content, VectorIndex, File }

    public class Searcher : ISearcher
    {
        private readonly string _dbPath;
        private readonly CachePolicy _cachePolicy;
        private List<(uint First, uint Last, string Region)>? _ranges;

        public Searcher(CachePolicy cachePolicy, string dbPath)
        {
            if (!File.Exists(dbPath)) throw new FileNotFoundException("ip2region database not found", dbPath);
            _cachePolicy = cachePolicy;
            _dbPath = dbPath;
            if (cachePolicy != CachePolicy.File) _ranges = Load();
        }

        public string? Search(string ipStr)
        {
            uint ip = ToUInt(IPAddress.Parse(ipStr));
            foreach (var range in _ranges ?? Load())
            {
                if (ip >= range.First && ip <= range.Last) return range.Region;
            }
            return null;
        }

        private List<(uint, uint, string)> Load()
        {
            var ranges = new List<(uint, uint, string)>();
            foreach (var line in File.ReadAllLines(_dbPath))
            {
                var parts = line.Split('|', 3);
                if (parts.Length < 3 || line.StartsWith('#')) continue;
                ranges.Add((ToUInt(IPAddress.Parse(parts[0])), ToUInt(IPAddress.Parse(parts[1])), parts[2]));
            }
            return ranges;
        }

        private static uint ToUInt(IPAddress address)
        {
            byte[] bytes = address.MapToIPv4().GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }
    }
}
