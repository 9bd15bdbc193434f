namespace MaxQuantPLibS.Search {
    /// <summary>
    /// Creates the query of one result block from its header line (without the leading '>')
    /// and the raw file names listed in the first line of the result file.
    /// </summary>
    public interface IAndromedaQueryFactory<T> where T : AndromedaQuery {
        T Create(string header, string[] rawFiles);
    }
}
