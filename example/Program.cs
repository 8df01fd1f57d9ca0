// The kiosk application's part: creates a Verifone, calls the public method named by the first
// argument with the other arguments, and prints the reply. Run it from its output folder, where
// the build puts C:/OBDAVIO/Verifone_Setup_V4.8/app.config, beside pnp.txt (and card.txt).
//   dotnet ZenroTra.Example.dll getCardInfo 0 0123456789ABCDEFFEDCBA9876543210 #
// Arguments are passed as strings; "true"/"false" for a bool, and a hex string, through GetByte,
// for a byte array. The library's own log lines go to standard error.
using System;
using System.Linq;
using ZenroTra;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ZenroTra.Example <method> [arguments...]");
    return 2;
}
var reply = Console.Out;
Console.SetOut(Console.Error);
var verifone = new Verifone();
var method = typeof(Verifone).GetMethods().FirstOrDefault(m => m.Name == args[0] && m.GetParameters().Length == args.Length - 1);
if (method == null)
{
    Console.Error.WriteLine("Verifone has no public method " + args[0] + " with " + (args.Length - 1) + " arguments");
    return 2;
}
object[] arguments = method.GetParameters().Select((p, i) =>
    p.ParameterType == typeof(bool) ? bool.Parse(args[i + 1])
    : p.ParameterType == typeof(byte[]) ? verifone.GetByte(args[i + 1])
    : p.ParameterType == typeof(int).MakeByRefType() ? int.Parse(args[i + 1])
    : (object)args[i + 1]).ToArray();
try
{
    object result = method.Invoke(verifone, arguments);
    reply.WriteLine(result is byte[] bytes ? Convert.ToHexString(bytes) : result);
    return 0;
}
catch (System.Reflection.TargetInvocationException e)
{
    Console.Error.WriteLine(e.InnerException);
    reply.WriteLine(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
    return 1;
}
