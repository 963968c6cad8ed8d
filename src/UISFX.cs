/*
 * Lets any script play a UI, cinematic or character sound through the GameAudioManager singleton
 * with one static call; each method does nothing when no manager exists.
 */
using UnityEngine;

/// <summary>
/// Static convenience helper for UI and cinematic SFX. Call from menu scripts, PauseMenu, etc.
/// </summary>
public static class UISFX
{
    public static void PlayPopupShow()
    {
        // The ?. short-circuits the whole call, argument included, so Instance.uiPopupShow is read
        // only when Instance is not null; every method here relies on this.
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.uiPopupShow);
    }

    public static void PlayPopupDismiss()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.uiPopupDismiss);
    }

    public static void PlayPause()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.uiPause);
    }

    public static void PlayUnpause()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.uiUnpause);
    }

    public static void PlayNavigate()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.uiNavigate);
    }

    public static void PlayConfirm()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.uiConfirm);
    }

    public static void PlayCinematicFadeOut()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.cinematicFadeOut);
    }

    public static void PlayCinematicFadeIn()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.cinematicFadeIn);
    }

    public static void PlayCameraWhoosh()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.cinematicCameraWhoosh);
    }

    public static void PlayScreenShakeRumble()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.screenShakeRumble);
    }

    /// <summary>
    /// Unlike the Play2D helpers, death goes through PlayCharacter with a null second argument.
    /// </summary>
    public static void PlayDeath(Vector3 position)
    {
        // position is not used — death/respawn are self-sounds and are not spatialised.
        GameAudioManager.Instance?.PlayCharacter(GameAudioManager.Instance.death, null);
    }

    /// <summary>
    /// Same PlayCharacter route as PlayDeath; the position argument is not read here either.
    /// </summary>
    public static void PlayRespawn(Vector3 position)
    {
        GameAudioManager.Instance?.PlayCharacter(GameAudioManager.Instance.respawn, null);
    }

    public static void PlayCharacterSwitch()
    {
        GameAudioManager.Instance?.Play2D(GameAudioManager.Instance.characterSwitch);
    }
}
