/*
 * Declares an empty internal type whose only member is a public parameterless constructor.
 */
namespace ZalriTra.Caldavio
{
    internal class SetupWorkability
    {
        public SetupWorkability()
        {
        }
    }
}
