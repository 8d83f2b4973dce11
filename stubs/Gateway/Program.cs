// Stand-in for the Gateway (see README); filled in by its issue.
namespace Stubs.Gateway
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
