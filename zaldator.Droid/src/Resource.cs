/*
 * Calls the Android runtime's resource ID update once, before the Resource class is first used.
 */
#pragma warning disable 1591

namespace zaldator.Droid {
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute ("Xamarin.Android.Build.Tasks", "13.2.2.120")]
	public partial class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
