/*
 * Eight file categories, numbered 0 to 7 in declaration order by default.
 */
namespace AppliedClasses
{
    public enum AppliedFileType
    {
        Module,
        File,
        Library,
        Components,
        Browser,
        Templates,
        Common,
        PhotoUser
    }
}
