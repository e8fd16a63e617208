/*
 * Defines bitmap alignment and stretch modes; AspectFit and AspectFill alias Uniform and
 * UniformToFill.
 */
namespace Garvorio.Utils
{
    public enum BitmapAlignment
    {
        Start,
        Center,
        End
    }

    public enum BitmapStretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill,
        AspectFit = Uniform,
        AspectFill = UniformToFill,
    }
}
