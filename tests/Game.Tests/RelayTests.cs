/*
 * Drops a ball onto a floor carrying CollisionRelay and checks that OnRelayEnter passes on exactly
 * one collision, from the ball.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // CollisionRelay hands its collider's contacts on (EndTriggerReceiver runs in MechanismTests' end sequence).
    public class RelayTests
    {
        public RelayTests() => EngineLoop.Reset();

        /// <summary>
        /// A sphere of diameter 1 with a Rigidbody, so gravity pulls it onto whatever lies below.
        /// </summary>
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

            // The ball's bottom starts at 1.5 and the floor's top is at 0.5, so it falls 1 unit
            // and then rests. Resting must not raise further enter events.
            EngineLoop.Run(1.5f);

            Assert.Single(hits);
            Assert.Equal("Ball", hits[0].gameObject.name);
        }
    }
}
