/*
 * Picture format codes; each has a fixed explicit value, unrelated to declaration order.
 */
namespace BrateVan.CWrappers
{
    public enum PictureFormatEnum
    {
        JPEG = 500,
        JPG2000 = 101,
        GIF = 600,
        BMP = 300,
        PNG = 200,
        ICO = 400

    }
}
