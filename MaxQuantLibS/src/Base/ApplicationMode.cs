namespace MaxQuantLibS.Base {
    /// <summary>
    /// How the program runs its jobs: in this process, in several local processes, on several
    /// computers, or as the desktop program.
    /// </summary>
    public enum ApplicationMode {
        Local,
        Multiprocess,
        Multicomputer,
        Desktop
    }
}
