namespace VeldeZa.Tools
{
    /// <summary>
    /// Kind of file that an id inside a built record refers to. FileIdAllocator.GetAllocatedId
    /// picks its id table by this kind; the names after UICKeyboard are the other names the
    /// widgets use for the same five kinds.
    /// </summary>
    public enum FileIdType
    {
        /// <summary>
        /// A file known only by its path; it gets the next free id after the background ICL.
        /// </summary>
        FilePath,

        /// <summary>
        /// The icon ICL library; every reference is given the icon ICL id.
        /// </summary>
        IconFile,

        /// <summary>
        /// A numbered font library file (.bin or .HZK in the Fonts folder).
        /// </summary>
        Font,

        /// <summary>
        /// A compiled UIC icon-font file.
        /// </summary>
        UICFont,

        /// <summary>
        /// A compiled UIC keyboard file.
        /// </summary>
        UICKeyboard,

        Icon = IconFile,
        ICL = IconFile,
        IconIcl = IconFile,
        IcoLib = IconFile,
        IconFileId = IconFile,
        RFT_GIC = IconFile,
        INSTANT_ICON_ = IconFile,
        AddressOfPICLibraryFile = IconFile,
        /// <summary>
        /// The icon file id byte of a multi-state text icon record.
        /// </summary>
        FileId = IconFile,
        /// <summary>
        /// Despite its name, the dropdown menu stores the icon ICL id under this kind.
        /// </summary>
        FontFileId = IconFile,

        FONT = Font,
        FontFile = Font,
        FontLib = Font,
        FONT_FILE = Font,
        FileType_Font = Font,
        INSTANT_FONT_ = Font,
        /// <summary>
        /// The font id byte of a text or data display record whose font is filled in later.
        /// </summary>
        VP = Font,

        /// <summary>
        /// The page of a bitmap keyboard, which is compiled into a UIC keyboard file.
        /// </summary>
        FileType_Picture = UICKeyboard
    }
}
