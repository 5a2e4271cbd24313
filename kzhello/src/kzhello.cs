/*
 * Runs a Windows Hello availability check or consent prompt as a console program and reports the
 * outcome only through its exit code. Main picks the mode from the arguments, blocks on each WinRT
 * async call through Wait, and maps the result to a code. A nonzero window handle routes the
 * prompt through the COM interop interface declared below.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Foundation;
using Windows.Security.Credentials.UI;

// kzhello — Windows-Hello-Bridge, Ergebnis ueber den Exit-Code.
//
// Aufruf:
//   kzhello.exe check                   -> 0=moeglich, 1=unmoeglich.
//   kzhello.exe verify                  -> 0=ok, 2=fail, 3=cancel.
//   kzhello.exe verify <hwnd>           -> Hello dem angegebenen Fenster zuordnen.
//   kzhello.exe verify [<hwnd>] [text]  -> eigener Anzeigetext.
static class KzHello {
  /// <summary>
  /// Polls every 30 ms until the operation leaves Started. A Canceled or Error status throws, and
  /// Main turns that into exit code 2.
  /// </summary>
  static T Wait<T>(IAsyncOperation<T> op) {
    while (op.Status == AsyncStatus.Started) Thread.Sleep(30);
    if (op.Status != AsyncStatus.Completed)
      throw new InvalidOperationException(op.Status.ToString());
    return op.GetResults();
  }

  static int Main(string[] args) {
    try {
      if (args.Length > 0 && args[0] == "check") {
        UserConsentVerifierAvailability av =
          Wait(UserConsentVerifier.CheckAvailabilityAsync());
        return av == UserConsentVerifierAvailability.Available ? 0 : 1;
      }
      // Any first argument other than check verifies. A non-numeric handle throws in long.Parse
      // and gives 2, while 0 falls back to the plain prompt.
      var hwndArg = args.Length > 1 ? new IntPtr(long.Parse(args[1])) : IntPtr.Zero;
      var text = args.Length > 2 ? args[2] : "Taktwerk entsperren";
      UserConsentVerificationResult r;
      if (hwndArg != IntPtr.Zero) { // einbettbar: im angegebenen Fenster anzeigen
        var interop = (IUserConsentVerifierInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(UserConsentVerifier));
        r = Wait(interop.RequestVerificationForWindowAsync(hwndArg, text, ref AsyncResultIid));
      } else {
        r = Wait(UserConsentVerifier.RequestVerificationAsync(text));
      }
      // Any other result, such as DeviceNotPresent, also gives 2.
      return r == UserConsentVerificationResult.Verified ? 0
           : r == UserConsentVerificationResult.Canceled ? 3 : 2;
    } catch (Exception) { return 2; }
  }

  /// <summary>
  /// This is a mutable static field because it is passed by ref.
  /// </summary>
  static Guid AsyncResultIid =
    new Guid("FD596FFD-2318-558F-9DBE-D21DF43764A5");

  [ComImport, Guid("39E050C3-4E74-441A-8DC0-B81104DF949C"),
   InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
  interface IUserConsentVerifierInterop {
    IAsyncOperation<UserConsentVerificationResult>
      RequestVerificationForWindowAsync(IntPtr appWindow,
        [MarshalAs(UnmanagedType.HString)] string message, [In] ref Guid riid);
  }
}
