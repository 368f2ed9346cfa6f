// Stand-in for System.EnterpriseServices.Internal.Publish, whose GAC install and remove are the
// Windows host's and throw NotImplementedException under Mono. It only prints what it would do.
using System;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string assemblyPath)
        {
            Console.WriteLine("GAC: install " + assemblyPath);
        }

        public void GacRemove(string assemblyPath)
        {
            Console.WriteLine("GAC: remove " + assemblyPath);
        }
    }
}
