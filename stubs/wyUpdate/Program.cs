// Stand-in for wyUpdate.exe, the updater (a host program) that SCardReadService runs at start to
// look for an update. It always answers exit code 0: no update.
namespace wyUpdate
{
    static class Program
    {
        static int Main(string[] args)
        {
            return 0;
        }
    }
}
