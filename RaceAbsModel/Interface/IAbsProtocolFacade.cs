namespace RaceAbsModel.Interface
{
    /// <summary>
    /// What a protocol facade tells about the product it serves.
    /// </summary>
    public interface IAbsProtocolFacade
    {
        /// <summary>The product's name and version, as the title shows it.</summary>
        string VersionName();

        /// <summary>Pack URI of the product's icon.</summary>
        string DisplayIcon();

        /// <summary>Pack URI of the image shown for a unit in error.</summary>
        string AbsErrorImage { get; }
    }
}
