/*
 * Keeps, for each colonist, one location per hour of the day and persists it in the save.
 * BasementShiftSchedule stores the 24 hours as raw bytes that are cast to and from
 * BasementLocation. GameComponent_BasementShifts maps pawn thing ids to schedules. It creates a
 * schedule on the first SetLocation and answers Free for pawns without one. On load, if the
 * id-keyed node yields nothing, it reads the older pawn-reference-keyed node straight from the XML
 * and turns each key into an id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace PrivateBasement
{
    // ═══════════════════════════════════════════════════════════════════════
    //  SHIFT SCHEDULE — 24-hour block editor for sides
    //
    //  One location per hour of the day.
    //  Stored in GameComponent so it round-trips through save/load.
    // ═══════════════════════════════════════════════════════════════════════
    public class BasementShiftSchedule : IExposable
    {
        /// <summary>
        /// Indexed by hour 0 to 23; Get and Set do no range check, so any other hour throws. A new
        /// array is zero-filled.
        /// </summary>
        public byte[] hours = new byte[24];   // BasementLocation byte per hour

        public BasementLocation Get(int hour) { return (BasementLocation)this.hours[hour]; }
        /// <summary>
        /// The location is narrowed to a byte for storage.
        /// </summary>
        public void Set(int hour, BasementLocation loc) { this.hours[hour] = (byte)loc; }

        // The 24-byte array is round-tripped as a base64 string. Load tolerates a
        // missing/short value by falling back to zeroed entries.
        public void ExposeData()
        {
            // The same local carries the encoded value out on save and back in on load, since Look
            // is called in both modes.
            string s = null;
            if (Scribe.mode == LoadSaveMode.Saving)
                s = Convert.ToBase64String(hours);

            Scribe_Values.Look(ref s, "h");

            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (string.IsNullOrEmpty(s))
                {
                    hours = new byte[24];
                    return;
                }
                byte[] raw = Convert.FromBase64String(s);
                hours = new byte[24];
                // Longer data is cut to 24 bytes, and shorter data leaves the remaining hours
                // zero. Example: 20 decoded bytes fill hours 0 to 19, and hours 20 to 23 stay
                // zero.
                Array.Copy(raw, hours, Math.Min(raw.Length, 24));
            }
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  GAME COMPONENT — persist shift blocks per pawn
    // ═══════════════════════════════════════════════════════════════════════
    public class GameComponent_BasementShifts : GameComponent
    {
        // Keyed by the pawn's Thing.thingIDNumber rather than the Pawn object
        // reference, so the dictionary scribes as plain values.
        private Dictionary<int, BasementShiftSchedule> schedules = new Dictionary<int, BasementShiftSchedule>();

        public GameComponent_BasementShifts(Game game) { }

        public static GameComponent_BasementShifts Get
        {
            // Null when no game is running.
            get { return Current.Game?.GetComponent<GameComponent_BasementShifts>(); }
        }

        public BasementLocation GetLocation(Pawn p, int hour)
        {
            if (p == null) return BasementLocation.Free;
            BasementShiftSchedule s;
            // A pawn that has never been scheduled reads as Free for every hour.
            if (!this.schedules.TryGetValue(p.thingIDNumber, out s)) return BasementLocation.Free;
            return s.Get(hour);
        }

        public void SetLocation(Pawn p, int hour, BasementLocation loc)
        {
            if (p == null) return;
            int key = p.thingIDNumber;
            BasementShiftSchedule s;
            if (!this.schedules.TryGetValue(key, out s))
            {
                // Created on the first write; the pawn's other 23 hours keep the zero byte until
                // they are set.
                s = new BasementShiftSchedule();
                this.schedules[key] = s;
            }
            s.Set(hour, loc);
        }

        public override void ExposeData()
        {
            // Ids are scribed as plain values; each schedule is scribed deeply through its own
            // ExposeData.
            Scribe_Collections.Look(ref this.schedules, "shiftsByID", LookMode.Value, LookMode.Deep);

            // Guard: rebuild empty if nothing was loaded
            if (this.schedules == null)
                this.schedules = new Dictionary<int, BasementShiftSchedule>();

            // One-shot migration from the older "shifts" node, which was keyed by pawn
            // references. Only attempted on a load that came back empty.
            if (Scribe.mode == LoadSaveMode.LoadingVars && this.schedules.Count == 0)
                TryMergeLegacyShifts();
        }

        // Reads the legacy "shifts" keys/values nodes straight from the XML being
        // loaded, pairing them in order and keeping entries whose id can be read.
        private void TryMergeLegacyShifts()
        {
            // During loading, curXmlParent is this component's own node, which holds the legacy
            // "shifts" child beside "shiftsByID".
            XmlNode curParent = Scribe.loader?.curXmlParent;
            if (curParent == null) return;
            var shiftsNode = curParent["shifts"];
            if (shiftsNode == null) return;
            var keysNode = shiftsNode["keys"];
            var valsNode = shiftsNode["values"];
            if (keysNode == null || valsNode == null) return;

            var legacyIds = new List<int>();
            foreach (XmlNode n in keysNode.ChildNodes)
                if (n != null) legacyIds.Add(ExtractLegacyId(n.InnerText));

            var valNodes = new List<XmlNode>();
            foreach (XmlNode n in valsNode.ChildNodes)
                if (n != null) valNodes.Add(n);

            // Keys or values without a partner are dropped.
            int count = Math.Min(legacyIds.Count, valNodes.Count);
            int merged = 0;
            for (int i = 0; i < count; i++)
            {
                int id = legacyIds[i];
                // Skips unreadable keys and bare negative numbers such as "-5".
                if (id < 0) continue;
                // Each value node is read through BasementShiftSchedule.ExposeData.
                var s = ScribeExtractor.SaveableFromNode<BasementShiftSchedule>(valNodes[i], null);
                if (s == null) continue;
                // A later entry with the same id overwrites an earlier one.
                this.schedules[id] = s;
                merged++;
            }

            if (merged > 0)
                Log.Message(string.Format("[PrivateBasement] Migrated {0} legacy shift schedule(s) from pawn-ref keys.", merged));
        }

        // Best-effort extraction of the thing id from a legacy Pawn reference
        // string like "Human_12". Returns -1 when no id can be read.
        private static int ExtractLegacyId(string s)
        {
            if (string.IsNullOrEmpty(s)) return -1;
            // The string may be a bare id.
            int whole;
            if (int.TryParse(s, out whole))
                return whole;

            // Not a bare id: try to read one from the trailing digits instead.
            int len = s.Length;
            int digitsStart = len;
            // Walks back over the trailing digits. Example: "Human_12" has length 8, the walk
            // stops at index 6, and "12" parses to 12. "Thing_" has no digits and returns -1.
            while (digitsStart > 0 && char.IsDigit(s[digitsStart - 1]))
                digitsStart--;
            if (digitsStart == len) return -1; // no trailing digits
            int id;
            // Example: "99999999999" fails the bare parse, and because every character is a digit
            // its trailing run is the whole string, which fails again, so the result is -1.
            if (!int.TryParse(s.Substring(digitsStart), out id)) return -1; // overflow
            return id;
        }
    }
}
