using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // J34: CollisionRelay and EndTriggerReceiver hand their child collider's contacts on.
    public class RelayTests
    {
        public RelayTests() => EngineLoop.Reset();

        static Rigidbody Ball(Vector3 at)
        {
            var go = new GameObject("Ball");
            go.transform.position = at;
            go.AddComponent<SphereCollider>().radius = 0.5f;
            return go.AddComponent<Rigidbody>();
        }

        [Fact]
        public void CollisionRelay_ReportsABodyLandingOnItsCollider()
        {
            var floor = new GameObject("Floor");
            floor.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            var relay = floor.AddComponent<CollisionRelay>();
            var hits = new List<Collision>();
            relay.OnRelayEnter += hits.Add;
            Ball(new Vector3(0f, 2f, 0f));

            EngineLoop.Run(1.5f);

            Assert.Single(hits);
            Assert.Equal("Ball", hits[0].gameObject.name);
        }

        [Fact]
        public void EndTriggerReceiver_ReportsEnterAndExitOfABodyPassingThrough()
        {
            var zone = new GameObject("End");
            zone.AddComponent<BoxCollider>().isTrigger = true;
            var receiver = zone.AddComponent<EndTriggerReceiver>();
            int entered = 0, exited = 0;
            receiver.TriggerEntered += _ => entered++;
            receiver.TriggerExited += _ => exited++;
            var ball = Ball(new Vector3(0f, 3f, 0f));

            EngineLoop.Run(1.5f);

            Assert.Equal(1, entered);
            Assert.Equal(1, exited);
            Assert.True(ball.position.y < -2f);
        }
    }
}
