// Stand-in for the Controller (see README); filled in by its issue.
namespace Stubs.Controller
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
