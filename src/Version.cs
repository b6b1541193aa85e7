namespace DalmeTo
{
    /// <summary>
    /// A firmware version as read from a device or a pack file header. Acquired tells whether it
    /// was actually read.
    /// </summary>
    public class Version
    {
        public uint Major { get; set; }
        public uint Minor { get; set; }
        public uint BugFix { get; set; }
        public uint Build { get; set; }
        public bool Acquired { get; set; }

        public Version()
        {
        }

        public Version(uint major, uint minor, uint bugFix, uint build, bool acquired)
        {
            Major = major;
            Minor = minor;
            BugFix = bugFix;
            Build = build;
            Acquired = acquired;
        }

        /// <summary>
        /// Compares the four numbers; Acquired is left out.
        /// </summary>
        public bool IsEqualTo(Version other)
        {
            return Major == other.Major && Minor == other.Minor && BugFix == other.BugFix && Build == other.Build;
        }
    }
}
