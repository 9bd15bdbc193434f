/*
 * Names the four Andromeda configuration tables: modifications, proteases, databases and
 * crosslinks.
 */
namespace MaxQuantPLib.AndromedaConf {
    public enum AndromedaConfigTable {Modifications, Proteases, Databases, Crosslinks}
}
