using System.Reflection;
using System.Runtime.CompilerServices;

#if NETFRAMEWORK
[assembly: AssemblyVersion("1.10.0.0")]
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
#endif
