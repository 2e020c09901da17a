/*
 * Constant captions for the viewer's menu entries, grouped as file actions (opening a model, group
 * or mesh, and exiting) and rendering options (display mode, origin axes, bounding box, lighting),
 * plus headings for the animation and detail-level lists, whose distances carry the unit text
 * LodMeters.
 */
namespace TFMV
{
    /// <summary>
    /// Texts of the main window's menus and lists.
    /// </summary>
    static class Strings
    {
        public const string File = "File";
        public const string OpenModel = "Open model...";
        public const string OpenGroup = "Open group...";
        public const string OpenMesh = "Open mesh...";
        public const string Exit = "Exit";
        public const string Rendering = "Rendering";
        public const string Mode = "Mode";
        public const string Wireframe = "Wireframe";
        public const string Solid = "Solid";
        public const string SolidWireframe = "Solid + wireframe";
        public const string DrawOrigin = "Origin axes";
        public const string DrawBB = "Bounding box";
        public const string Lighting = "Lighting";
        public const string Animations = "Animations";
        public const string Lods = "Detail levels";
        public const string LodMeters = "m";
    }
}
