/* Stand-in for the Unity engine (the host program): not Unity itself, only the members that src/ calls,
   so that the library builds and runs as a desktop player outside Unity. */
using System;
using System.IO;

namespace UnityEngine {
	public enum RuntimePlatform { LinuxPlayer, Android }

	public enum DeviceType { Desktop }

	public class MonoBehaviour {
	}

	public static class Application {
		public static bool isEditor { get { return false; } }
		public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;

		/* The browser: prints the URL it would open */
		public static void OpenURL( string url ){
			Console.WriteLine( "OpenURL: " + url );
		}
	} /* Application */

	/* Kept on disk in the working directory, one file a key, so that values survive a restart */
	public static class PlayerPrefs {
		private const string folder="PlayerPrefs";

		public static string GetString( string key ){
			string path=Path.Combine( folder, key );
			return File.Exists( path ) ? File.ReadAllText( path ) : "";
		}

		public static void SetString( string key, string value ){
			Directory.CreateDirectory( folder );
			File.WriteAllText( Path.Combine( folder, key ), value );
		}
	} /* PlayerPrefs */

	public static class SystemInfo {
		public static string deviceModel { get { return Environment.MachineName; } }
		public static DeviceType deviceType { get { return DeviceType.Desktop; } }
		public static string deviceUniqueIdentifier {
			get { return File.Exists( "/etc/machine-id" ) ? File.ReadAllText( "/etc/machine-id" ).Trim() : Environment.MachineName; }
		}
	} /* SystemInfo */

	public static class Debug {
		public static void Log( object message ){
			Console.WriteLine( message );
		}
	} /* Debug */
}
