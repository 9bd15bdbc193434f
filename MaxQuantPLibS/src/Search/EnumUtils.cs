namespace MaxQuantPLibS.Search {
    /// <summary>
    /// Text forms of the search enumerations used in file names.
    /// </summary>
    public static class EnumUtils {
        /// <summary>
        /// The name of the crosslink identification type, e.g. "interProtein", appended to the
        /// names of the files written per type.
        /// </summary>
        public static string CrosslinkIdentificationTypeToString(CrosslinkIdentificationType type) {
            return type.ToString();
        }
    }
}
