/*
 * Contract for collecting named attribute values and reading them back as a name-to-value
 * dictionary.
 */
using System.Collections.Generic;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    public interface IWFSAttributesTable
    {
        void AddAttribute(string attributeName, object attributeValue);
        Dictionary<string, object> GetAttributes();
    }
}
