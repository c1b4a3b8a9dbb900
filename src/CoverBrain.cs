using System;
using BepInEx.Logging;
using UnityEngine;

namespace PayloadSpeedPack
{
    internal class CoverSettings
    {
        public bool TestKeys;
        public float Eagerness = 70f;
        public float Search = 15f;
        public float Hold = 12f;
        public float Dash = 140f;
        public float AwareRange = 25f;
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
        public int Attackers = -1;

        public static bool IsTag(string name)
        {
            return name != null && (name.StartsWith(OFFER, StringComparison.Ordinal)
                || name.StartsWith(TAKEN, StringComparison.Ordinal));
        }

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

        private static float F(string t, float d)
        {
            float v;
            return float.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : d;
        }
    }
}
