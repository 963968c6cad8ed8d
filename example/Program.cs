// The start: does Unity's part and no more. It sets the build's scene list and layers, registers what each
// scene holds, loads scene 0 and runs frames at 60 fps, driven by the input script on the command line.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        GameScenes.Register();
        SceneManager.LoadScene(0);
        float nextReport = 0f;

        void Frame()
        {
            EngineLoop.Step();
            if (Time.unscaledTime + 1e-4f < nextReport) return;
            nextReport += 1f;
            var players = GameObject.FindGameObjectsWithTag("Player")
                .Select(p => $"{p.name} ({p.transform.position.x.ToString("0.00", CultureInfo.InvariantCulture)}, {p.transform.position.y.ToString("0.00", CultureInfo.InvariantCulture)})");
            Console.WriteLine($"[{Time.unscaledTime.ToString("0.0", CultureInfo.InvariantCulture)}s] scene: {SceneManager.GetActiveScene().name}" +
                              (Time.timeScale == 0f ? " (time stopped)" : "") +
                              (GameAudioManager.Instance != null ? "; volume " + GameAudioManager.Instance.MasterVolume.ToString("0.00", CultureInfo.InvariantCulture) : "") +
                              (players.Any() ? "; " + string.Join("; ", players) : ""));
        }
        void RunFor(float seconds) { for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f)); i < n && !EngineLoop.QuitRequested; i++) Frame(); }

        foreach (var raw in string.Join(" ", args).Split(';'))
        {
            var words = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || EngineLoop.QuitRequested) continue;
            float Seconds(int i) => words.Length > i ? float.Parse(words[i], CultureInfo.InvariantCulture) : 0f;
            switch (words[0].ToLowerInvariant())
            {
                case "wait": RunFor(Seconds(1)); break;
                case "hold": InputHost.Press(words[1]); RunFor(Seconds(2)); InputHost.Release(words[1]); Frame(); break;
                case "press": InputHost.Press(words[1]); Frame(); InputHost.Release(words[1]); Frame(); break;
                case "click":
                    // A user's click on the named UI element: the mouse goes over its centre and the left button clicks.
                    var target = GameObject.Find(string.Join(" ", words.Skip(1)));
                    if (target == null || !(target.transform is RectTransform rt)) { Console.Error.WriteLine($"No UI element '{string.Join(" ", words.Skip(1))}' on screen."); break; }
                    var r = UnityEngine.EventSystems.EventSystem.ScreenRect(rt);
                    InputHost.SetMousePosition(new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f));
                    Frame(); InputHost.Press("<Mouse>/leftButton"); Frame(); InputHost.Release("<Mouse>/leftButton"); Frame();
                    break;
                default: Console.Error.WriteLine($"Unknown command '{raw.Trim()}': use press KEY, hold KEY SECONDS, click NAME or wait SECONDS."); return 2;
            }
        }
        RunFor(1f);
        Console.WriteLine(EngineLoop.QuitRequested ? "Quit." : "End of input script.");
        return EngineLoop.Exceptions.Count == 0 ? 0 : 1;
    }
}
