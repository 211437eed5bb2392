/*
 * Two private types of EntityTracker and coroutines that load PNG textures from the mod's Visuals
 * folder under GameData. Each loader builds the path and stops silently if the file is missing. It
 * then waits on a WWW request and assigns the texture to a field only when the request reported no
 * error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class EntityTracker : MonoBehaviour
{
    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private enum GroundVariant
    {
        Pilot = 0,
        Scientist = 1,
        Engineer = 2,
        Tourist = 3
    }

    private IEnumerator LoadEyeWarningTexture()
    {
        string path = Path.Combine(new[]
        {
            KSPUtil.ApplicationRootPath,
            "GameData",
            ModFolderName,
            "Visuals",
            "dont-go-there-big-dawg.png"
        });
        if (!File.Exists(path))
            yield break;

        // The local path is turned into a file URI, which WWW needs to read from disk.
        WWW www = new WWW(new Uri(path).AbsoluteUri);
        yield return www;

        // Each read of texture makes a new texture, so it is read once.
        Texture2D texture = string.IsNullOrEmpty(www.error) ? www.texture : null;
        if (texture != null)
            eyeWarningTexture = texture;
    }

    private IEnumerator LoadGrabberTexture(string filename, bool grabbing)
    {
        string path = Path.Combine(new[]
        {
            KSPUtil.ApplicationRootPath,
            "GameData",
            ModFolderName,
            "Visuals",
            filename
        });
        if (!File.Exists(path))
            yield break;

        WWW www = new WWW(new Uri(path).AbsoluteUri);
        yield return www;

        Texture2D texture = string.IsNullOrEmpty(www.error) ? www.texture : null;
        if (texture != null)
        {
            // The flag decides whether the texture becomes the grab image or the idle image.
            if (grabbing)
                grabberGrabTexture = texture;
            else
                grabberIdleTexture = texture;
        }
    }
}
