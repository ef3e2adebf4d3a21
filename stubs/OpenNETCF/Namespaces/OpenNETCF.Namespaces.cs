// Stand-in for OpenNETCF namespaces that callaNix.exe names only in using directives
// (Program.cs, ConfigView.cs): compiled into callaNix.exe, where those files are.
namespace OpenNETCF.Security.Cryptography { }
namespace OpenNETCF.Threading { }
namespace OpenNETCF.WindowsCE { }
