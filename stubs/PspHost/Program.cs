// Example host: does the host program's part for one call of a PSP method.
// Usage: PspHost [NAME=VALUE ...] METHOD "ARGUMENTS"
using System;
using System.Reflection;
using CMPNetModule;
using ReplicatorModule;

namespace PspHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PspHost [NAME=VALUE ...] METHOD \"ARGUMENTS\"");
                return 1;
            }
            for (int i = 0; i < args.Length - 2; i++)
            {
                int split = args[i].LastIndexOf('=');
                CCustomerNetModuleBase.Variables[args[i].Substring(0, split)] = args[i].Substring(split + 1);
            }
            MethodInfo method = typeof(Replicator).GetMethod(args[args.Length - 2]);
            if (method == null || method.GetCustomAttribute<PSPMethodAttribute>() == null)
            {
                Console.Error.WriteLine("no PSP method " + args[args.Length - 2]);
                return 1;
            }
            Console.WriteLine(method.Invoke(new Replicator(), new object[] { args[args.Length - 1] }));
            return 0;
        }
    }
}
