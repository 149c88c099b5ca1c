/*
 * Tests that pin down the rules of trails, targets, spider states, ray and trace queries and model
 * loading. The constructor runs Setup.Start before each test, so the tests share one booted host
 * but begin from a reset level. Each test moves the player with Host.Goto and advances time with
 * Host.Frames, then checks the static helpers or a spider spawned in front of the player.
 */
using System.Collections.Generic;
using System.Linq;
using Huntsman.Example;
using UnityEngine;
using Xunit;
using static Huntsman.Tests.Setup;

namespace Huntsman.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this reset runs before every test in the class.
    /// </summary>
    public RuleTests() => Start();

    /// <summary>Walks the player so that the local trail holds its full 90 crumbs.</summary>
    static List<Vector3> FullTrail()
    {
        for (int i = 0; i < 100; i++)
        {
            // Each step moves 0.25 units right, and i % 2 * 0.8f alternates the forward offset
            // between 0.8 and 0. Across 100 steps this lays more crumbs than the 90 the trail
            // keeps.
            Host.Goto(Host.Start + Vector3.right * (i * 0.25f) + Vector3.forward * (i % 2 * 0.8f));
            Host.Frames(8);
        }
        return Trails.Get(0);
    }

    [Fact]
    public void Trails_WaypointStepsBackThenFallsBackAndNextCrumbStopsAtTheNewest()
    {
        var trail = FullTrail();
        Assert.Equal(90, trail.Count);
        var tried = new List<int>();
        // The callback records each candidate's index and rejects it, so all 10 checks fail.
        Assert.True(Trails.Waypoint(0, Vector3.zero, (a, b) => { tried.Add(trail.IndexOf(b)); return false; }, 10, out var wp, out int idx));
        // The first five candidates step back one crumb at a time, and the rest step back three at
        // a time.
        Assert.Equal(new[] { 89, 88, 87, 86, 85, 82, 79, 76, 73, 70 }, tried);
        // Once the 10 checks fail, the next candidate in the same stride (70 - 3 = 67) is returned
        // anyway.
        Assert.Equal((67, trail[67]), (idx, wp));

        // Accepting trail[86] stops the search at its fourth candidate.
        Assert.True(Trails.Waypoint(0, Vector3.zero, (a, b) => b.Equals(trail[86]), 10, out wp, out idx));
        Assert.Equal(86, idx);

        // At the newest crumb there is nothing ahead, so the call fails and leaves n at 89.
        Assert.False(Trails.NextCrumb(0, 89, out _, out int n));
        Assert.Equal(89, n);
        Assert.True(Trails.NextCrumb(0, 88, out var p, out n));
        Assert.Equal((89, trail[89]), (n, p));
    }

    [Fact]
    public void Targets_DropATeleportFromTheVelocityAndImmunityRunsOut()
    {
        for (int i = 1; i <= 30; i++) { Host.Goto(Host.Start + Vector3.right * (i * 0.05f)); Host.Frames(1); }
        Assert.InRange(Targets.All[0].Vel.x, 1f, 3.1f);
        // A 20-unit jump in one frame would be 1200 units a second. The assertion shows that the
        // jump is not counted into the velocity.
        Host.Goto(Host.Start + Vector3.right * 20f);
        Host.Frames(1);
        Assert.InRange(Targets.All[0].Vel.x, 0f, 3f);

        Targets.MarkKilled(0);
        Assert.True(Targets.Immune(0));
        // The preferences file sets RespawnGrace to 3.5, so this runs (int)(3.5 * 60) + 2 = 212
        // frames.
        Host.Frames((int)(Prefs.RespawnGrace * 60) + 2);
        Assert.False(Targets.Immune(0));
    }

    [Fact]
    public void States_UnknownNamesAndIdsFallBackToIdleRest()
    {
        Assert.Equal("idle_rest", States.Get("no_such_state").Name);
        Assert.Equal("idle_rest", States.ById(-1).Name);
        // List.Count is one past the last valid id.
        Assert.Equal("idle_rest", States.ById(States.List.Count).Name);
        Assert.Equal("dead", States.ById(States.Get("dead").Id).Name);

        var s = SpawnInFront();
        s.SetState("no_such_state");
        Assert.Equal("idle_rest", s.StateName);
        Assert.Equal(States.Get("idle_rest"), s.St);
    }

    [Fact]
    public void Transient_ChainedMoveStatesResumeTheBehaviourBeforeThem()
    {
        var s = SpawnInFront();
        s.SetState("track_listen");
        // The second transient state is chained onto the first, and Resume still returns to the
        // state in place before both.
        s.Transient("fall_airborne");
        s.Transient("fall_land");
        s.Resume();
        Assert.Equal("track_listen", s.StateName);
    }

    [Fact]
    public void SqueezeExit_RefusesToReturnIntoTheSqueezeGroup()
    {
        var s = SpawnInFront();
        var exit = States.Get("squeeze_exit");
        s.SetState("squeeze_exit");
        s.SqueezeReturn = "track_listen";
        // Timeout is called directly to end the exit state without waiting.
        exit.Timeout(s, s.Sd);
        Assert.Equal("track_listen", s.StateName);

        s.SetState("squeeze_exit");
        // This return target belongs to the squeeze group, so it is refused and SqueezeReturn is
        // cleared.
        s.SqueezeReturn = "squeeze_crawl";
        exit.Timeout(s, s.Sd);
        Assert.NotEqual("squeeze", s.St.Group);
        Assert.Null(s.SqueezeReturn);
    }

    [Fact]
    public void RayHits_TheBoxInTheSpidersOwnFrame()
    {
        var s = SpawnInFront();
        s.Pos = new Vector3(0, 1, 0);
        s.Fwd = Vector3.forward;
        s.Up = Vector3.up;
        Assert.True(s.RayHits(new Vector3(0, 1, -5), Vector3.forward, out float d));
        // The ray hits the near face, 22 * 0.030988 units in front of Pos along Fwd.
        Assert.Equal(5 - 22 * 0.030988f, d, 3);
        // A ray 0.5 units above Pos passes over the box.
        Assert.False(s.RayHits(new Vector3(0, 1.5f, -5), Vector3.forward, out _));
        // A ray that starts inside the box reports a distance of 0.
        Assert.True(s.RayHits(s.Pos, Vector3.forward, out d));
        Assert.Equal(0f, d);

        // On a wall facing +x the box is thin along x.
        s.Up = Vector3.right;
        s.Fwd = Vector3.up;
        Assert.True(s.RayHits(new Vector3(-5, 1, 0), Vector3.right, out d));
        // Along x, which is now Up, the half-extent is 14 * 0.030988 units.
        Assert.Equal(5 - 14 * 0.030988f, d, 3);
    }

    [Fact]
    public void RotateTowards_TurnsAntiparallelVectorsByTheStep()
    {
        foreach (var a in new[] { Vector3.forward, Vector3.up })
        {
            var r = M.RotateTowards(a, -a, 0.1f);
            Assert.Equal(1f, r.magnitude, 4);
            // Antiparallel inputs still turn by exactly the 0.1 radian step and stay unit length.
            Assert.Equal(Mathf.Cos(0.1f), Vector3.Dot(r, a), 4);
        }
    }

    [Fact]
    public void Trace_StepsPastTriggersAndMovingBodiesAndHullStartsSolid()
    {
        var made = new List<GameObject>();
        // Boxes are unit cubes at height 50, centred at the given z.
        GameObject Box(float z) { var g = Host.Box("probe", new Vector3(0, 50, z), new Vector3(1, 1, 1)); made.Add(g); return g; }
        try
        {
            Box(2).GetComponent<BoxCollider>().isTrigger = true;
            Box(4).AddComponent<Rigidbody>();
            Box(6);
            var r = Trace.Line(new Vector3(0, 50, 0), new Vector3(0, 50, 10));
            Assert.True(r.Hit);
            // The trigger at z 2 and the moving body at z 4 are passed, so the ray stops on the
            // front face of the static box at 6.
            Assert.Equal(5.5f, r.HitPos.z, 3);
            Assert.True(r.Static);

            Box(8).AddComponent<Rigidbody>().isKinematic = true;
            r = Trace.Line(new Vector3(0, 50, 6.6f), new Vector3(0, 50, 10));
            // A kinematic body still blocks the ray, but the hit is not marked static.
            Assert.Equal(7.5f, r.HitPos.z, 3);
            Assert.False(r.Static);

            // Radius 0.5 from 6.9 reaches 6.4, inside the box that ends at 6.5.
            var h = Trace.Hull(new Vector3(0, 50, 6.9f), new Vector3(0, 50, 10), 0.5f);
            Assert.True(h.Hit && h.StartSolid);
            Assert.Equal(0f, h.Fraction);
        }
        finally { foreach (var g in made) Object.Destroy(g); }
    }

    [Fact]
    public void Model_ReframesEachPieceIntoItsPartAndFlipsItsTriangles()
    {
        Assert.True(Model.Load());
        var body = Model.Pieces.Single(p => p.Name == "body");
        Assert.Equal(new Vector3(0, 0, Skeleton.Body.z), body.Mesh.vertices[0]);
        Assert.Equal(new Vector3(0, 0, -1), body.Mesh.normals[0]);
        // Triangle winding is reversed from 0,1,2, matching the negated z.
        Assert.Equal(new[] { 0, 2, 1 }, body.Mesh.triangles);

        var leg = Model.Pieces.Single(p => p.Name == "R2_1");
        Assert.Equal((PieceKind.Leg, 6, 1), (leg.Kind, leg.Leg, leg.Seg));
        var f = Rest.Legs[6].Frames[1];
        var rel = new Vector3(0.0254f, 0, 0) - f.O;
        var v = leg.Mesh.vertices[1];
        Assert.Equal(Vector3.Dot(rel, f.X), v.x, 5);
        Assert.Equal(Vector3.Dot(rel, f.Y), v.y, 5);
        // Vertex 1 is expressed in the rest frame's axes, with the z component negated.
        Assert.Equal(-Vector3.Dot(rel, f.Z), v.z, 5);

        var palp = Model.Pieces.Single(p => p.Name == "palp_r_1");
        Assert.Equal((PieceKind.Palp, -1, 1), (palp.Kind, palp.PalpSide, palp.Seg));
        Assert.True(Model.Pieces.Single(p => p.Name == "eyes").Eyes);
    }
}
