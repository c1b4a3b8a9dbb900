// Stand-in for Ravenfield's game code (Assembly-CSharp.dll): the soldiers, the bots' controller,
// squads, vehicles and the actor manager, with the plain behaviour the plugin's patches expect.
// The methods the plugin patches are kept from being inlined, so the patches are always reached.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Actor : MonoBehaviour
{
    public int team;
    public bool dead;
    public float speed = 5f;                  // running speed, m/s
    public Vector3 position;
    public Seat seat;                         // null when on foot
    public AiActorController controller;      // null for a player
    public readonly HashSet<Actor> seen = new HashSet<Actor>();   // enemies it can see

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Actor killer, bool isSilentKill) { dead = true; }

    // The body goes with its vehicle.
    void Update() { if (seat != null && seat.vehicle.body != null) position = seat.vehicle.body.position; }
    void LateUpdate() { }
}

public class Squad
{
    public bool holdFire;
}

public class Seat
{
    public Vehicle vehicle;
}

public class Vehicle : MonoBehaviour
{
    public Rigidbody body;
}

public class Airplane : Vehicle { public float throttle = 1f; }
public class Plane : Vehicle { }
public class Tank : Vehicle { }
public class Car : Vehicle { }

public class AiActorController : MonoBehaviour
{
    public Actor actor;
    public Squad squad;
    public Actor target;                      // picked by the bots' decisions
    public Vector3? destination;              // its own orders (none: it stays)
    public float speedMultiplier = 1f;
    public bool holdFire, crouch;
    public Vector4 airplaneInput;
#pragma warning disable CS0649
    private Vector2 carInput;                 // set by the car/tank driving code
#pragma warning restore CS0649
    private bool ordered;
    private Vector3 orderedPoint;

    public void Goto(Vector3 point) { ordered = true; orderedPoint = point; }
    public void ResumeOrders() { ordered = false; }
    Vector3 Goal() { return ordered ? orderedPoint : destination ?? actor.position; }

    // On foot it walks to its goal; in a seat it is asked for plane input (the game does so for
    // old-style vehicles too) and the vehicle moves by its car input.
    void Update()
    {
        if (actor == null || actor.dead) return;
        if (actor.seat == null)
        {
            actor.position = Vector3.MoveTowards(actor.position, Goal(), actor.speed * speedMultiplier * Time.deltaTime);
            return;
        }
        airplaneInput = GenerateAirplaneInput();
        Rigidbody body = actor.seat.vehicle.body;
        if (body != null) body.position += new Vector3(carInput.x, 0, carInput.y) * (5f * Time.deltaTime);
    }

    // The plane code: it treats the vehicle as a plane.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector4 GenerateAirplaneInput()
    {
        Vehicle v = actor.seat.vehicle;
        float throttle = v is Plane ? 1f : ((Airplane)v).throttle;
        Vector3 d = (target != null ? target.position : v.body.position) - v.body.position;
        return new Vector4(Mathf.Clamp(d.y, -1f, 1f), Mathf.Clamp(d.x, -1f, 1f), throttle, 0f);
    }

    public Vector2 GenerateCarInput()
    {
        Vector3 d = Goal() - actor.seat.vehicle.body.position;
        return new Vector2(Mathf.Clamp(d.x, -1f, 1f), Mathf.Clamp(d.z, -1f, 1f));
    }

    // Uses the squad without checking it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWeaponEffectivenessAgainstTarget(Actor target)
    {
        if (holdFire || squad.holdFire) return 0f;
        return 1f / (1f + Vector3.Distance(actor.position, target.position) / 50f);
    }
}

public class ActorManager : MonoBehaviour
{
    public static ActorManager instance;
    public readonly List<Actor> actors = new List<Actor>();
    private readonly List<Actor>[] actorsOnTeam = { new List<Actor>(), new List<Actor>() };
    private int[] nextActorIndexTeam = new int[2];
    private int interactionIteratorTeam0, interactionIteratorTeam1;
    private int interactionUpdatesPerFrame = 1;

    void Awake() { instance = this; }

    // A round of sight checks every 42 frames, at most 200 a frame.
    public void Register(Actor actor)
    {
        actors.Add(actor);
        actorsOnTeam[actor.team].Add(actor);
        nextActorIndexTeam[actor.team]++;
        int pairs = nextActorIndexTeam[0] * nextActorIndexTeam[1];
        interactionUpdatesPerFrame = Mathf.Clamp(Mathf.CeilToInt(pairs / 42f), 1, 200);
    }

    void Update()
    {
        UpdateAI();
        UpdateActorInteractions();
    }

    // The bots' decisions: each bot targets the enemy its weapon is best against.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateAI()
    {
        foreach (Actor a in actors)
        {
            if (a == null || a.dead || a.controller == null) continue;
            Actor best = null;
            float bestScore = 0f;
            foreach (Actor e in actors)
            {
                if (e == null || e.dead || e.team == a.team) continue;
                float score = a.controller.GetWeaponEffectivenessAgainstTarget(e);
                if (score > bestScore) { best = e; bestScore = score; }
            }
            a.controller.target = best;
        }
    }

    // Who can see whom: interactionUpdatesPerFrame pairs (team 0 x team 1) a frame, going on
    // where the last frame stopped. An error leaves the iterators at its pair.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateActorInteractions()
    {
        int n0 = nextActorIndexTeam[0], n1 = nextActorIndexTeam[1];
        if (n0 == 0 || n1 == 0) return;
        for (int k = 0; k < interactionUpdatesPerFrame; k++)
        {
            if (interactionIteratorTeam1 >= n1) { interactionIteratorTeam1 = 0; interactionIteratorTeam0++; }
            if (interactionIteratorTeam0 >= n0) interactionIteratorTeam0 = 0;
            Actor a = actorsOnTeam[0][interactionIteratorTeam0], b = actorsOnTeam[1][interactionIteratorTeam1];
            bool sees = a.gameObject.activeSelf && b.gameObject.activeSelf && !a.dead && !b.dead
                && !Physics.Linecast(a.position + Vector3.up * 1.5f, b.position + Vector3.up * 1.5f);
            if (sees) { a.seen.Add(b); b.seen.Add(a); }
            else { a.seen.Remove(b); b.seen.Remove(a); }
            interactionIteratorTeam1++;
        }
    }
}
