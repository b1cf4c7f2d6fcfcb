// placeholders, replaced by Texts.cs, Images.cs, Sounds.cs and Levels.cs
namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        static void WriteTexts() { }
        static void WriteImages() { }
        static void WriteSounds() { }
        static void WriteLevels() { }
    }
}
