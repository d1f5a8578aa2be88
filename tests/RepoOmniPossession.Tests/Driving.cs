// Shared steps of the tests: a level in the host, the panel opened with its key, an enemy possessed by a click.
using System;
using Host;
using RepoOmniPossession;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoOmniPossession.Tests
{
    /// <summary>
    /// Every test derives from this class; the assembly attribute above runs tests one at a time,
    /// since possession is read through static members of OmniPossessionManager that all tests
    /// share.
    /// </summary>
    public abstract class Driving : IDisposable
    {
        protected Level level;

        protected Level Open(bool multiplayer, params string[] enemies)
        {
            level = new Level(enemies, multiplayer);
            // One frame with the toggle key opens the panel, which Possess and Exit then click by
            // button label.
            level.Frames(1, OmniUIManager.ToggleKey);
            return level;
        }

        protected Level Open(params string[] enemies) => Open(false, enemies);

        protected GameObject Possess(string name)
        {
            level.Click("Possess " + name);
            // Two frames pass before the check, so possession has taken hold by the time the enemy
            // object is returned.
            level.Frames(2);
            Assert.True(OmniPossessionManager.IsPossessed);
            return OmniPossessionManager.CurrentEnemyObject;
        }

        protected void Exit()
        {
            level.Click("Exit possession");
            level.Frames(2);
            Assert.False(OmniPossessionManager.IsPossessed);
        }

        protected static T F<T>(object target, string field) => (T)Level.Field(target, field);

        // The camera's heading on the floor.
        protected Vector3 Heading
        {
            // Dropping y and renormalizing gives a unit vector on the floor, which Along and Moved
            // need for their dot products.
            get { Vector3 f = level.Camera.transform.forward; f.y = 0f; return f.normalized; }
        }

        protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

        protected static string State(Component enemy) => Level.Field(enemy, "currentState").ToString();

        /// <summary>
        /// level stays null when a test never calls Open.
        /// </summary>
        public void Dispose() => level?.Dispose();
    }
}
