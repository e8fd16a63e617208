// Stand-in for Xamarin.Forms.PancakeView (not served by NuGet here): a ContentView that keeps
// its corner radius and shadow settings and draws nothing of them.
namespace Xamarin.Forms.PancakeView
{
    /// <summary>
    /// Corner radius and shadow are kept but never drawn, unlike the library, which clips the
    /// corners and renders the shadow.
    /// </summary>
    public class PancakeView : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(CornerRadius), typeof(PancakeView), default(CornerRadius));
        public static readonly BindableProperty ShadowProperty = BindableProperty.Create(nameof(Shadow), typeof(DropShadow), typeof(PancakeView));
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(PancakeView), false);

        public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public DropShadow Shadow { get => (DropShadow)GetValue(ShadowProperty); set => SetValue(ShadowProperty, value); }
        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
    }

    public class DropShadow : BindableObject
    {
        public Point Offset { get; set; }
        public Color Color { get; set; }
        public float BlurRadius { get; set; }
        public float Opacity { get; set; }
    }
}
