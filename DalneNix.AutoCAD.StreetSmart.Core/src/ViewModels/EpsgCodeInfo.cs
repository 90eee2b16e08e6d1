namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    /// <summary>
    /// One coordinate system the recordings service offers: its code and the text describing it.
    /// </summary>
    public class EpsgCodeInfo
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
