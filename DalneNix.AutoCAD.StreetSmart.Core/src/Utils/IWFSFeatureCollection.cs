/*
 * Enumerable, mutable set of IWFSFeature items with single and bulk adding, removal, clearing and
 * a count.
 */
using System.Collections.Generic;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    public interface IWFSFeatureCollection : IEnumerable<IWFSFeature>
    {
        void Add(IWFSFeature feature);
        void AddRange(IEnumerable<IWFSFeature> features);
        void Remove(IWFSFeature feature);
        void Clear();
        int Count { get; }
    }
}
