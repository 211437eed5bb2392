// Stands in for the game's toolbar (ApplicationLauncher) and its buttons.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, MAINMENU = 64, ALWAYS = 127 }

        public static ApplicationLauncher Instance;
        public static bool Ready;
        /// <summary>Buttons currently added.</summary>
        public List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// The game's launcher also draws a toolbar button from the texture; this stub only records
        /// the callbacks in Buttons and draws nothing.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, onHover = onHover, onHoverOut = onHoverOut, onEnable = onEnable, onDisable = onDisable, visibleInScenes = visibleInScenes, texture = texture };
            Buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;
        public ApplicationLauncher.AppScenes visibleInScenes;
        public Texture texture;
        public bool toggled;
        /// <summary>Host click: off turns on and calls onTrue; on turns off and calls onFalse.</summary>
        public void Click()
        {
            toggled = !toggled;
            Callback cb = toggled ? onTrue : onFalse;
            if (cb != null) cb();
        }
    }
}
