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
        public void Void()
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                TestWorld.SandWall(new Vector3(5f, 2f, 0f), new Vector3(5f, 4f, 2f));
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                var m = dig.GetComponent<Movement>();
                m.HasDash = m.HasDoubleJump = true;
                TestWorld.Set(dig, "hasBurrowBoost", true);
                TestWorld.Rig(m);
                dig.gameObject.AddComponent<LumoAnimator>();
                var prefab = new GameObject("VFX_Trail_Void");
                new GameObject("Ribbon").AddComponent<TrailRenderer>().transform.SetParent(prefab.transform, false);
                TestWorld.Set(dig.gameObject.AddComponent<BodyVoidTrail>(), "trailPrefab", prefab);
            });
            var mv = dig.GetComponent<Movement>();
            EngineLoop.Run(0.2f);
            var trails = dig.GetComponentsInChildren<TrailRenderer>();
            var a = dig.GetComponent<Animator>();
            Tap("leftShift"); EngineLoop.Run(0.2f); Tap("leftShift"); InputHost.Press("w");
            for (int i = 0; i < 120 && dig.IsBurrowing; i++) EngineLoop.Step();
            InputHost.Release("w");
            EngineLoop.Run(0.5f);
            Tap("space");
            EngineLoop.Run(0.1f);
            InputHost.Press("leftShift");
            for (int i=0;i<12;i++){ EngineLoop.Step(); if(i==0) InputHost.Release("leftShift"); o.WriteLine($"{St(a)} e={trails[0].emitting} dash={mv.IsDashing} near={dig.IsNearSandWall} b={dig.IsBurrowing} pos={dig.transform.position} input={mv.inputEnabled} hasdash={mv.HasDash}"); }
        }
    }
}
