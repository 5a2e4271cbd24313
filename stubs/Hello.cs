// Plain stand-in for Windows Hello (the Windows Runtime's Windows.Security.Credentials.UI), a sign-in
// device that isn't on this machine. Its availability is the environment variable WINDOWS_HELLO, a
// member name of UserConsentVerifierAvailability, and DeviceNotPresent when that is unset or empty. While
// available, a verification shows its message on stderr and takes one answer line from stdin:
// y is Verified, n RetriesExhausted, anything else or no input Canceled.
using System;
using Windows.Foundation;

namespace Windows.Security.Credentials.UI
{
	public enum UserConsentVerifierAvailability { Available, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy }

	public enum UserConsentVerificationResult { Verified, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy, RetriesExhausted, Canceled }

	public static class UserConsentVerifier
	{
		public static IAsyncOperation<UserConsentVerifierAvailability> CheckAvailabilityAsync ()
		{
			return Async.Run (Availability);
		}

		// While not available, the answer is the result of the availability's name.
		public static IAsyncOperation<UserConsentVerificationResult> RequestVerificationAsync (string message)
		{
			return Async.Run (() => {
				var availability = Availability ();
				if (availability != UserConsentVerifierAvailability.Available)
					return (UserConsentVerificationResult)Enum.Parse (typeof (UserConsentVerificationResult), availability.ToString ());
				Console.Error.WriteLine (message);
				string answer = (Console.In.ReadLine () ?? "").Trim ();
				return answer == "y" ? UserConsentVerificationResult.Verified
					: answer == "n" ? UserConsentVerificationResult.RetriesExhausted : UserConsentVerificationResult.Canceled;
			});
		}

		static UserConsentVerifierAvailability Availability ()
		{
			string device = Environment.GetEnvironmentVariable ("WINDOWS_HELLO");
			return string.IsNullOrEmpty (device) ? UserConsentVerifierAvailability.DeviceNotPresent
				: (UserConsentVerifierAvailability)Enum.Parse (typeof (UserConsentVerifierAvailability), device);
		}
	}
}
