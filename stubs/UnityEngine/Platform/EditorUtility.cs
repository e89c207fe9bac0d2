// Stand-in for the Unity engine: the editor's file panel (UnityEditor.EditorUtility), which the game uses
// where it runs in the editor. The Player stands in for the editor: its command `file PATH` gives the path
// the next panel returns; without one the panel is cancelled and returns "", as the editor's does.
namespace UnityEditor
{
    public static class EditorUtility
    {
        internal static string s_nextFile;

        public static string OpenFilePanel(string title, string directory, string extension)
        {
            string path = s_nextFile ?? "";
            s_nextFile = null;
            return path;
        }
    }
}
