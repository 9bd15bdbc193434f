namespace Utils
{
    /// <summary>
    /// Build flavours. Release is 0, so code testing for a non-zero flavour sees the public build
    /// as the plain one.
    /// </summary>
    public enum VersionType
    {
        Release,
        Free,
        Full,
        Standard,
        pro,
        trial,
        lite,
        limited,
        Demo,
        Intern,
        Internal,
        Special,
        PMD,
        mq104,
        public_
    }
}
