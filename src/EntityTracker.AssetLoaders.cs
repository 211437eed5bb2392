/*
 * Coroutines that load sound clips and textures from the mod's Sounds and Visuals folders under
 * GameData and hand them to the tracker's audio sources and texture fields. Each loader checks
 * that the file exists, yields on a WWW file request until it finishes, and assigns the result
 * only when the request reports no error. Loaded flags are set only when a non-null clip results,
 * and some loaders then call the matching update method so the new clip takes effect. One
 * coroutine instead waits and then restores music volumes saved in mutedMusicSources.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
	private IEnumerator LoadSeaGrowlClip()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "freesound_community-underwater-creature-growl-100438.mp3");
		// The source is checked here and again after the yield, because a Unity object destroyed
		// while the request is pending compares equal to null.
		if (File.Exists(path) && seaGrowlAudio != null)
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			// Yielding a WWW suspends the coroutine until the download completes or fails.
			yield return request;
			if (string.IsNullOrEmpty(request.error) && seaGrowlAudio != null)
			{
				// The arguments ask for a 2D clip (threeD false) that is not streamed.
				seaGrowlAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
				seaGrowlLoaded = seaGrowlAudio.clip != null;
				// Runs only after a successful load, so the growl state is refreshed with the new
				// clip in place.
				UpdateSeaGrowl();
			}
		}
		yield break;
	}

	private IEnumerator LoadBloopBurrowSoundFile()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "earth-leviathan-burrow-1-made-with-Voicemod.mp3");
		if (File.Exists(path) && bloopBurrowAudio != null)
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			if (string.IsNullOrEmpty(request.error) && bloopBurrowAudio != null)
			{
				bloopBurrowAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
				bloopBurrowLoaded = bloopBurrowAudio.clip != null;
			}
		}
		yield break;
	}

	/// <summary>
	/// The two flags pick one of four clip fields; for example, isDistantTrack true with
	/// interplanetaryTrack false stores into normalDistantClip and then calls
	/// ApplyDistantSoundForEncounter. The target source here only gates the load; the clip goes
	/// into a field rather than onto the source.
	/// </summary>
	private IEnumerator LoadDistantSoundFile(string filename, bool isDistantTrack = false, bool interplanetaryTrack = false)
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename);
		if (File.Exists(path))
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			// The source is chosen after the yield, so if it is null when the request ends, the
			// loaded clip is dropped.
			AudioSource targetAudioSource = isDistantTrack ? distantAudio : nearbyAudio;
			if (string.IsNullOrEmpty(request.error) && targetAudioSource != null)
			{
				// This clip is requested as 3D (threeD true), unlike the 2D one-shot clips above.
				AudioClip clip = request.GetAudioClip(true, false, AudioType.MPEG);
				if (isDistantTrack)
				{
					if (interplanetaryTrack)
					{
						interplanetaryDistantClip = clip;
					}
					else
					{
						normalDistantClip = clip;
					}
					ApplyDistantSoundForEncounter();
				}
				else
				{
					if (interplanetaryTrack)
					{
						interplanetaryNearbyClip = clip;
					}
					else
					{
						normalNearbyClip = clip;
					}
					ApplyNearbySoundForEncounter();
				}
				// UpdateSound runs after either branch, once the matching Apply method has run.
				UpdateSound();
			}
		}
		yield break;
	}

	private IEnumerator LoadEyeSoundFile(string filename, bool isChaseSound)
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename);
		// The source is picked before the request and rechecked afterwards, since the same
		// reference could be destroyed during the wait.
		AudioSource targetSource = isChaseSound ? eyeChaseAudio : eyeWarningAudio;
		if (File.Exists(path) && targetSource != null)
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			if (string.IsNullOrEmpty(request.error) && targetSource != null)
			{
				targetSource.clip = request.GetAudioClip(true, false, AudioType.MPEG);
				if (isChaseSound)
				{
					eyeChaseSoundLoaded = targetSource.clip != null;
				}
				else
				{
					eyeWarningSoundLoaded = targetSource.clip != null;
				}
			}
		}
		yield break;
	}

	private IEnumerator LoadEyeSpawnClip()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "jool-eye-spawn.mp3");
		if (File.Exists(path) && eyeSpawnAudio != null)
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			if (string.IsNullOrEmpty(request.error))
			{
				eyeSpawnAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
				eyeSpawnSoundLoaded = eyeSpawnAudio.clip != null;
			}
		}
		yield break;
	}

	private IEnumerator LoadRandomHorrorClip()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "sampleartist-horror-made-with-Voicemod.mp3");
		if (File.Exists(path) && randomHorrorAudio != null)
		{
			WWW request = new WWW("file:///" + path.Replace("\\", "/"));
			yield return request;
			if (string.IsNullOrEmpty(request.error))
			{
				randomHorrorAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
				randomHorrorLoaded = randomHorrorAudio.clip != null;
			}
		}
		yield break;
	}

	private IEnumerator WaitAndRestoreMutedMusic(float seconds)
	{
		// Real time is used, so a paused or scaled game clock does not stretch the wait; 0.1
		// seconds are added to the given delay.
		yield return new WaitForSecondsRealtime(seconds + 0.1f);
		foreach (KeyValuePair<AudioSource, float> entry in mutedMusicSources)
		{
			// Sources destroyed in the meantime are skipped, and their saved volumes are discarded
			// with the clear below.
			if (entry.Key != null)
			{
				entry.Key.volume = entry.Value;
			}
		}
		// Clearing after the restore means a later mute starts with an empty record.
		mutedMusicSources.Clear();
		yield break;
	}

	/// <summary>
	/// Each successful call appends one clip, so repeated calls build up a pool;
	/// kerbinAmbientLoaded becomes true on the first addition and is not reset here.
	/// </summary>
	private IEnumerator LoadKerbinAmbientClips(string filename)
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename);
		if (File.Exists(path) && kerbinAmbientAudio != null)
		{
			WWW request = new WWW("file:///" + path.Replace("\\", "/"));
			yield return request;
			if (string.IsNullOrEmpty(request.error))
			{
				AudioClip clip = request.GetAudioClip(false, false, AudioType.MPEG);
				if (clip != null)
				{
					kerbinAmbientClips.Add(clip);
					kerbinAmbientLoaded = true;
				}
			}
		}
		yield break;
	}

	private IEnumerator LoadLaytheAmbientClip()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "sampleartist-horror-sound-lurking-horror-monster-189948.mp3");
		if (File.Exists(path) && laytheAmbientAudio != null)
		{
			WWW request = new WWW("file:///" + path.Replace("\\", "/"));
			yield return request;
			if (string.IsNullOrEmpty(request.error))
			{
				laytheAmbientAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
				laytheAmbientLoaded = laytheAmbientAudio.clip != null;
			}
		}
		yield break;
	}

	private IEnumerator LoadEveAmbientClip()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "dragon-studio-cemetery-wind-467488.mp3");
		if (File.Exists(path) && eveAmbientAudio != null)
		{
			WWW request = new WWW("file:///" + path.Replace("\\", "/"));
			yield return request;
			if (string.IsNullOrEmpty(request.error))
			{
				eveAmbientAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
				eveAmbientLoaded = eveAmbientAudio.clip != null;
			}
		}
		yield break;
	}

	private IEnumerator LoadDresSomethingClip(string filename, AudioSource targetAudio, bool ambient)
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename);
		if (File.Exists(path) && targetAudio != null)
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			if (string.IsNullOrEmpty(request.error) && targetAudio != null)
			{
				// ambient selects both settings: true gives a 3D WAV clip, false gives a 2D MPEG
				// clip; each kind sets its own loaded flag.
				targetAudio.clip = request.GetAudioClip(ambient, false, ambient ? AudioType.WAV : AudioType.MPEG);
				if (ambient)
				{
					dresSomethingAmbientSoundLoaded = targetAudio.clip != null;
				}
				else
				{
					dresSomethingOpenSoundLoaded = targetAudio.clip != null;
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// opening wins over holding when both are true; frame must be a valid index into the chosen
	/// array. A failed load leaves that slot as it was.
	/// </summary>
	private IEnumerator LoadDresSomethingSprite(string filename, int frame, bool opening = false, bool holding = false)
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Visuals", filename);
		if (File.Exists(path))
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			// Each read of texture makes a new texture, so it is read once.
			Texture2D texture = string.IsNullOrEmpty(request.error) ? request.texture : null;
			if (texture != null)
			{
				if (opening)
				{
					dresSomethingOpenFrames[frame] = texture;
				}
				else if (holding)
				{
					dresSomethingHoldFrames[frame] = texture;
				}
				else
				{
					dresSomethingFrames[frame] = texture;
				}
			}
		}
		yield break;
	}

	private IEnumerator LoadVisualSprite()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Visuals", "black-box.png");
		if (File.Exists(path))
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			if (string.IsNullOrEmpty(request.error))
			{
				// On error the field keeps its earlier value, which may be null.
				visualTexture = request.texture;
			}
		}
		yield break;
	}

	private IEnumerator LoadInterplanetaryVisualSprite()
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Visuals", "red-box.png");
		if (File.Exists(path))
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			if (string.IsNullOrEmpty(request.error))
			{
				interplanetaryVisualTexture = request.texture;
			}
		}
		yield break;
	}

	private IEnumerator LoadEyeTextureFromFile(string filename, bool blink)
	{
		string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Visuals", filename);
		if (File.Exists(path))
		{
			WWW request = new WWW(new Uri(path).AbsoluteUri);
			yield return request;
			Texture2D sprite = string.IsNullOrEmpty(request.error) ? request.texture : null;
			if (sprite != null)
			{
				// Near-white pixels are processed before the texture is stored, so both eye fields
				// only get processed textures from this loader.
				MakeNearWhiteTransparent(sprite);
				if (blink)
				{
					eyeBlinkTexture = sprite;
				}
				else
				{
					eyeTexture = sprite;
				}
			}
		}
		yield break;
	}
}
