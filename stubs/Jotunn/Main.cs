// Stand-in for Jotunn, the modding library: the identity that plug-ins name as a dependency.
// Jotunn cannot be had here; this is written from the calls in this repository.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "Jotunn";
    }
}
