/*
 * Xamarin.Forms view whose AdUnitId is a bindable string property, starting as an empty string.
 */
using Xamarin.Forms;

namespace draratec.AdMob
{
    public class AdMobView : View
    {
        public static readonly BindableProperty AdUnitIdProperty = BindableProperty.Create(
            propertyName: "AdUnitId",
            returnType: typeof(string),
            declaringType: typeof(AdMobView),
            defaultValue: string.Empty);

        /// <summary>
        /// Plain wrapper over AdUnitIdProperty; bindings and styles set the bindable property
        /// itself.
        /// </summary>
        public string AdUnitId
        {
            set => SetValue(AdUnitIdProperty, value);
            get => (string) GetValue(AdUnitIdProperty);
        }
    }
}
