/*
 * Turns a pipe-separated handoff string into cover settings, then runs a per-tick state machine
 * that sends threatened bots to cover. HandoffTag.Parse builds the settings that CoverBrain starts
 * with, and Apply can queue a replacement. Each Tick swaps in queued settings, drops old deaths
 * and releases bots that no longer qualify. It then steps each qualifying actor from Free through
 * an optional Reacting delay to Running and Holding, and back to Free. OnActorDied records deaths
 * that serve as fallback threats, and Shutdown releases every tracked bot.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace PayloadSpeedPack
{
    internal class CoverSettings
    {
        public bool TestKeys;
        /// <summary>
        /// Percent chance per roll: the roll passes when a random value times 100 is below this.
        /// </summary>
        public float Eagerness = 70f;
        public float Search = 15f;
        public float Hold = 12f;
        /// <summary>
        /// Percent of normal speed while running to cover: 140 gives a speed multiplier of 1.4.
        /// </summary>
        public float Dash = 140f;
        public float AwareRange = 25f;
        /// <summary>
        /// 0 covers both teams, 1 only team 0, 2 only team 1; any other value matches no actor in
        /// LookedAfter.
        /// </summary>
        public int Teams = 0;
        public bool Duck = true;
        public bool Sharp = true;
        public bool ShootRunning = true;
    }

    internal class HandoffTag
    {
        public const string OFFER = "CoverHandoff|";
        public const string TAKEN = "CoverTaken|";

        public bool Roles = false;
        public bool Cart = false;
        public UnityEngine.Vector3 CartPos;
        public CoverSettings Settings = new CoverSettings();
        public float PushRange = 8f;
        /// <summary>
        /// Compared with an actor's team in FindSpot to decide who must pick spots within PushRange
        /// of CartPos.
        /// </summary>
        public int Attackers = -1;

        public static bool IsTag(string name)
        {
            return name != null && (name.StartsWith(OFFER, StringComparison.Ordinal)
                || name.StartsWith(TAKEN, StringComparison.Ordinal));
        }

        /// <summary>
        /// Field 0 is the prefix, field 1 must be "1", and at least 19 fields are needed; extra
        /// fields are ignored. A field that fails to parse falls back to a default rather than
        /// rejecting the tag. Flags count as true when their number is above 0.5.
        /// </summary>
        public static HandoffTag Parse(string name)
        {
            if (!IsTag(name)) return null;
            string[] p = name.Split('|');
            if (p.Length < 19 || p[1] != "1") return null;
            HandoffTag t = new HandoffTag();
            CoverSettings s = t.Settings;
            s.Eagerness = F(p[2], s.Eagerness);
            s.Search = F(p[3], s.Search);
            s.Hold = F(p[4], s.Hold);
            s.Dash = F(p[5], s.Dash);
            s.Duck = F(p[6], 1f) > 0.5f;
            s.Teams = (int)F(p[7], 0f);
            s.Sharp = F(p[8], 1f) > 0.5f;
            s.ShootRunning = F(p[9], 1f) > 0.5f;
            s.AwareRange = F(p[10], s.AwareRange);
            s.TestKeys = F(p[11], 0f) > 0.5f;
            t.Roles = F(p[12], 0f) > 0.5f;
            t.Cart = F(p[13], 0f) > 0.5f;
            t.CartPos = new Vector3(F(p[14], 0f), F(p[15], 0f), F(p[16], 0f));
            t.PushRange = F(p[17], 8f);
            t.Attackers = (int)F(p[18], -1f);
            return t;
        }

        /// <summary>
        /// Invariant culture makes "12.5" parse the same on every locale; d is returned on failure.
        /// </summary>
        private static float F(string t, float d)
        {
            float v;
            return float.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : d;
        }
    }

    // Does the Bots Take Cover mutator's work: a threatened bot rolls for cover, runs to the nearest
    // spot its threat can't see, holds there and is given back.
    internal class CoverBrain
    {
        enum State { Free, Reacting, Running, Holding }

        class Bot
        {
            public State State;
            public Vector3 Spot;
            public float Until;      // end of reacting, or of holding
            public float NextRoll;
        }

        class Death
        {
            public Vector3 Where;
            public int Team;
            public float Time;
        }

        /// <summary>
        /// Apply only writes pending, so settings change between ticks, never partway through one.
        /// </summary>
        private HandoffTag tag, pending;
        private readonly Dictionary<Actor, Bot> bots = new Dictionary<Actor, Bot>();
        private readonly List<Death> deaths = new List<Death>();
        private readonly System.Random random = new System.Random();

        public CoverBrain(HandoffTag tag)
        {
            this.tag = tag;
            CoverSettings s = tag.Settings;
            Plugin.Log.LogInfo("[Cover] Took over the Bots Take Cover mutator's work (teams: "
                + (s.Teams == 1 ? "0" : s.Teams == 2 ? "1" : "both") + ", eagerness " + s.Eagerness
                + "%, cover within " + s.Search + " m, held " + s.Hold + " s).");
        }

        // New settings, used from the next tick.
        public void Apply(HandoffTag tag) { pending = tag; }

        public void Tick(float now)
        {
            if (pending != null) { tag = pending; pending = null; }
            CoverSettings s = tag.Settings;
            // With Hold 12, a death at time 100 stops counting as a threat after time 112.
            deaths.RemoveAll(d => now - d.Time > s.Hold);
            // Iterates a copy of the keys because removing from the dictionary while enumerating
            // it would throw.
            foreach (Actor a in new List<Actor>(bots.Keys))
                if (!LookedAfter(a, s)) { Release(a, bots[a]); bots.Remove(a); }
            if (ActorManager.instance == null) return;
            // With TestKeys on, pressing F9 sends every threatened bot to cover, skipping the roll
            // and the reaction delay.
            bool sendAll = s.TestKeys && Input.GetKeyDown(KeyCode.F9);
            foreach (Actor a in ActorManager.instance.actors)
            {
                if (!LookedAfter(a, s)) continue;
                Bot b;
                if (!bots.TryGetValue(a, out b)) bots[a] = b = new Bot();
                Step(a, b, s, now, sendAll);
            }
        }

        public void OnActorDied(Actor actor, bool silent)
        {
            bots.Remove(actor);
            // Silent deaths leave no threat marker; others are stamped with the current game time.
            if (!silent) deaths.Add(new Death { Where = actor.position, Team = actor.team, Time = Time.time });
        }

        // Every held bot is given back at once.
        public void Shutdown()
        {
            foreach (KeyValuePair<Actor, Bot> kv in bots) Release(kv.Key, kv.Value);
            bots.Clear();
        }

        private static bool LookedAfter(Actor a, CoverSettings s)
        {
            // Seated actors are excluded, so a tracked bot that takes a seat is released on the
            // next tick.
            if (a == null || a.dead || a.controller == null || a.seat != null) return false;
            return s.Teams == 0 || (s.Teams == 1 && a.team == 0) || (s.Teams == 2 && a.team == 1);
        }

        private void Step(Actor a, Bot b, CoverSettings s, float now, bool sendAll)
        {
            switch (b.State)
            {
                case State.Free:
                    Vector3 threat;
                    if (!Threat(a, s, out threat)) return;
                    if (!sendAll)
                    {
                        // One roll per Hold seconds, and NextRoll advances even when the roll
                        // fails. With Eagerness 70, a threatened bot has a 70% chance per window.
                        if (now < b.NextRoll) return;
                        b.NextRoll = now + s.Hold;
                        if (random.NextDouble() * 100.0 >= s.Eagerness) return;
                    }
                    // If no covered spot exists, the bot stays Free until its next roll.
                    if (!FindSpot(a, threat, s, out b.Spot)) return;
                    if (s.Sharp || sendAll) Run(a, b, s);
                    else { b.State = State.Reacting; b.Until = now + 1f; }
                    return;
                case State.Reacting:
                    if (now >= b.Until) Run(a, b, s);
                    return;
                case State.Running:
                    // The bot counts as arrived within 1 m of the spot.
                    if (Vector3.Distance(a.position, b.Spot) > 1f) return;
                    b.State = State.Holding;
                    b.Until = now + s.Hold;
                    a.controller.crouch = s.Duck;
                    return;
                case State.Holding:
                    if (now >= b.Until) Release(a, b);
                    return;
            }
        }

        // The nearest living enemy within AwareRange, else the nearest place a teammate died.
        private bool Threat(Actor a, CoverSettings s, out Vector3 threat)
        {
            threat = Vector3.zero;
            // Starting best at AwareRange limits the search to that range; each nearer enemy
            // tightens it.
            float best = s.AwareRange;
            bool found = false;
            foreach (Actor e in ActorManager.instance.actors)
            {
                if (e == null || e.dead || e.team == a.team) continue;
                float d = Vector3.Distance(a.position, e.position);
                if (d <= best) { best = d; threat = e.position; found = true; }
            }
            if (found) return true;
            // Falls back only to deaths on the bot's own team, again within AwareRange.
            best = s.AwareRange;
            foreach (Death d in deaths)
            {
                float dist = Vector3.Distance(a.position, d.Where);
                if (d.Team == a.team && dist <= best) { best = dist; threat = d.Where; found = true; }
            }
            return found;
        }

        // Spots in 8 directions at a third, two thirds and all of Search, nearest first; one counts
        // when the line from the threat's eyes to it hits something. Attackers stay on the cart.
        private bool FindSpot(Actor a, Vector3 threat, CoverSettings s, out Vector3 spot)
        {
            // Only attackers in a cart game with roles are held near the cart.
            bool onCart = tag.Roles && tag.Cart && a.team == tag.Attackers;
            Vector3 eyes = threat + Vector3.up * 1.5f, up = Vector3.up * (s.Duck ? 1f : 1.5f);
            for (int ring = 1; ring <= 3; ring++)
                for (int dir = 0; dir < 8; dir++)
                {
                    double angle = dir * Math.PI / 4;
                    // The radius is Search times ring over 3, so Search 15 gives 5, 10 and 15 m.
                    // Direction 0 points along +z and direction 2 along +x, and spots keep the
                    // actor's height.
                    spot = a.position + new Vector3((float)Math.Sin(angle), 0, (float)Math.Cos(angle)) * (s.Search * ring / 3f);
                    if (onCart && Vector3.Distance(spot, tag.CartPos) > tag.PushRange) continue;
                    // A hit between the threat's eyes and the spot, raised 1 m when ducking or 1.5
                    // m otherwise, means the spot is hidden.
                    if (Physics.Linecast(eyes, spot + up)) return true;
                }
            spot = Vector3.zero;
            return false;
        }

        private static void Run(Actor a, Bot b, CoverSettings s)
        {
            b.State = State.Running;
            a.controller.Goto(b.Spot);
            // Dash 140 gives a multiplier of 1.4.
            a.controller.speedMultiplier = s.Dash / 100f;
            a.controller.holdFire = !s.ShootRunning;
        }

        // Normal speed, standing, firing, its own orders.
        private static void Release(Actor a, Bot b)
        {
            // Skipping Free bots means their orders and controller settings are left untouched.
            if (b.State == State.Free) return;
            b.State = State.Free;
            // The state is reset even when the actor or its controller is gone.
            if (a == null || a.controller == null) return;
            a.controller.speedMultiplier = 1f;
            a.controller.crouch = false;
            a.controller.holdFire = false;
            a.controller.ResumeOrders();
        }
    }
}
