using System.Numerics;
using ImGuiNET;
using EvriTro.Plugin.Shared.DalvizoUi;

namespace EvriTro.Plugin.BelleRen.Characters
{
    /// <summary>The window's own title bar, and the right-click command menu of a row.</summary>
    internal sealed partial class CharactersWindow
    {
        private void DrawTitle(Vector2 origin, float width, float height)
        {
            var dl = ImGui.GetWindowDrawList();
            dl.AddRectFilled(origin, origin + new Vector2(width, height), DalvizoUi.Field, 4f);
            using (DalvizoUi.PushFont(DalvizoUiFont.Subtitle))
                dl.AddText(origin + new Vector2(Px(6f), (height - ImGui.GetFontSize()) * 0.5f), DalvizoUi.Text, CharactersManifest.Title);
        }

        /// <summary>
        /// The commands for the row last right-clicked, sent through BelleRen to that character's
        /// client: follow me, stop following, start or stop the macro; and select it when in view.
        /// </summary>
        private void DrawMenu(CharactersView view)
        {
            if (_openMenu)
            {
                ImGui.OpenPopup("##chars_menu");
                _openMenu = false;
            }
            if (!ImGui.BeginPopup("##chars_menu")) return;
            ImGui.TextDisabled(_menuName);
            ImGui.Separator();
            bool reach = !_menuSelf && !_menuLoggedOut && !_menuOtherWorld;
            if (ImGui.MenuItem("Follow me", "", false, reach && view.MyName.Length > 0))
                _tell(_menuName, "/ra follow " + view.MyName);
            if (ImGui.MenuItem("Stop following", "", false, reach))
                _tell(_menuName, "/ra follow stop");
            if (ImGui.MenuItem("Start the macro", "", false, reach))
                _tell(_menuName, "/ra start");
            if (ImGui.MenuItem("Stop the macro", "", false, reach))
                _tell(_menuName, "/ra stop");
            if (ImGui.MenuItem("Select", "", false, _menuInView && _menuId != 0 && !_menuSelf))
                _select(_menuId);
            if (_useSelectionAll != null && ImGui.MenuItem("Everyone use the selection"))
                _useSelectionAll();
            ImGui.EndPopup();
        }
    }
}
