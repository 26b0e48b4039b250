namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Structure for the ossview
    /// </summary>
    public class OssElement
    {

        /// <summary>
        /// ossComponent
        /// </summary>
        public string OssComponent { get; set; }

        /// <summary>
        /// Ossversion
        /// </summary>
        public string OssVersion { get; set; }

        /// <summary>
        /// OssCopyright
        /// </summary>
        public string OssCopyright { get; set; }

        /// <summary>
        /// OssLicense
        /// </summary>
        public string OssLicense { get; set; }
    }
}
