// Stand-in for the TunDriver (see README); filled in by its issue.
namespace Stubs.TunDriver
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
