// Stand-in for Xamarin.Android's Android.Runtime.ResourceIdManager (no Android runtime here): the
// generated Resource class calls it to fix up library resource ids, which a head without
// resource libraries has none of.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
