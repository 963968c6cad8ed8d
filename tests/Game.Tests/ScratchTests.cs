using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;
namespace Game.Tests
{
    public class ScratchTests
    {
        private readonly ITestOutputHelper o;
        public ScratchTests(ITestOutputHelper o) { this.o = o; EngineLoop.Reset(); }
        static void Tap(string key) { InputHost.Press(key); EngineLoop.Step(); InputHost.Release(key); EngineLoop.Step(); }
        string St(Animator a) { var c=a.GetCurrentAnimatorStateInfo(0); string n(int h)=>new[]{"Idle","Fall","Fall Move","Double Jump","Jump","Jump Move","Jump Twirl","Land Without Movement","Land Move","Run","Dash","Fall without Movement","Run Start","Run Swap Left","Run Swap Right","BurrowPose"}.FirstOrDefault(s=>Animator.StringToHash(s)==h)??h.ToString(); return n(c.shortNameHash)+$"@{c.normalizedTime:F2}"+(a.IsInTransition(0)?"->"+n(a.GetNextAnimatorStateInfo(0).shortNameHash):""); }
        [Fact]
        public void Cling()
        {
            Movement top = null; GravityShiftAbility g = null; DiggingAbility dig=null; RedirectAbility red=null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground(0f); TestWorld.Ground(-10f);
                var ceiling = new GameObject("Ceiling");
                ceiling.transform.position = new Vector3(0f, 3.5f, 0f);
                ceiling.AddComponent<BoxCollider>().size = new Vector3(6f, 1f, 4f);
                ceiling.AddComponent<ClingingSurface>();
                top = TestWorld.Character(Vector3.zero);
                g = top.gameObject.AddComponent<GravityShiftAbility>();
                var input = TestWorld.LoadInput();
                input.FindAction("Player/Move").Enable(); input.FindAction("Player/Jump").Enable(); TestWorld.Set(g, "moveAction", UnityEngine.InputSystem.InputActionReference.Create(input.FindAction("Player/Move")));
                TestWorld.Set(g, "jumpAction", UnityEngine.InputSystem.InputActionReference.Create(input.FindAction("Player/Jump")));
                dig = TestWorld.Digger(new Vector3(1.5f, -10f, 0f));
                red = dig.gameObject.AddComponent<RedirectAbility>();
                var shot = new GameObject("Shot"); shot.transform.position = new Vector3(3f, -8f, 0f);
                shot.AddComponent<Rigidbody>(); shot.AddComponent<SphereCollider>().radius = 0.2f; shot.AddComponent<Projectile>();
                var manager = new GameObject("CharacterSwitchManager").AddComponent<CharacterSwitchManager>();
                TestWorld.Set(manager, "topCharacter", top);
                TestWorld.Set(manager, "bottomCharacter", dig.GetComponent<Movement>());
                TestWorld.Set(manager, "inputActions", input);
                TestWorld.Set(red, "switchManager", manager);
            });
            g.OnClingStarted += () => o.WriteLine("cling");
            red.OnRedirectConfirmed += () => o.WriteLine("redirect");
            EngineLoop.Run(0.5f);
            var mi = typeof(GravityShiftAbility).GetMethod("FindNearbySurface", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);
            var args = new object[1]; o.WriteLine($"found={mi.Invoke(g, args)} en={g.enabled} up={TestWorld.LoadInput()!=null}");
            InputHost.Press("w");
            for (int i=0;i<10;i++){ EngineLoop.Step(); o.WriteLine($"buf={typeof(GravityShiftAbility).GetField("_wPressBuffer", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(g)} c={g.IsClinging} pos={top.transform.position} rec={g.ReceiveInput}"); }
            InputHost.Release("w");
            Tap("tab"); EngineLoop.Run(0.5f);
            InputHost.Press("<Mouse>/rightButton"); EngineLoop.Step(); o.WriteLine($"ts={Time.timeScale}");
            InputHost.Release("<Mouse>/rightButton"); EngineLoop.Step(); o.WriteLine($"ts={Time.timeScale}");
            EngineLoop.Run(0.3f); o.WriteLine($"dig pos={dig.transform.position}");
        }
    }
}
