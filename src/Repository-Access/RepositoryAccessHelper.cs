/*
 * Copies a string into a new instance, passing null through unchanged.
 */
namespace EvvaLin.RepositoryAccess
{
    public static class RepositoryAccessHelper
    {
        public static string StringCopy(string src)
        {
            if (src == null)
                return src;

            return string.Copy(src);
        }
    }
}
