// Stand-in for the game (Verse): Scribe saving and loading to XML in three passes (variables,
// cross-references, post-load init), with value, def, reference, deep and collection modes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Writes and reads an XML save with the same ExposeData calls in every mode. Loading goes in
    /// three passes. In the variables pass, deep-loaded objects are registered along with their
    /// path, and reference ids are recorded under CurPath. The cross-reference and post-load passes
    /// then replay ExposeData on each registered object, with the path restored. This makes CurPath
    /// match the keys recorded earlier, and ids are then resolved among the registered objects and
    /// all factions.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public class ScribeLoader
    {
        public XmlNode curXmlParent;
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static ScribeLoader loader = new ScribeLoader();
        private static XmlDocument saveDoc;
        private static readonly List<string> path = new List<string>();
        private static readonly List<(IExposable obj, string path)> loadedExposables = new List<(IExposable, string)>();
        private static readonly Dictionary<string, string> refIds = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<string>> refIdLists = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, ILoadReferenceable> referenceables = new Dictionary<string, ILoadReferenceable>();

        public static string CurPath(string label) => string.Join("/", path) + "/" + label;

        public static bool EnterNode(string label)
        {
            if (mode == LoadSaveMode.Saving)
            {
                XmlNode child = saveDoc.CreateElement(label);
                loader.curXmlParent.AppendChild(child);
                loader.curXmlParent = child;
            }
            else if (mode == LoadSaveMode.LoadingVars)
            {
                XmlNode child = loader.curXmlParent[label];
                if (child == null) return false;
                loader.curXmlParent = child;
            }
            path.Add(label);
            return true;
        }

        public static void PushPath(string label) => path.Add(label);
        public static void PopPath() => path.RemoveAt(path.Count - 1);

        public static void ExitNode()
        {
            if (mode == LoadSaveMode.Saving || mode == LoadSaveMode.LoadingVars) loader.curXmlParent = loader.curXmlParent.ParentNode;
            path.RemoveAt(path.Count - 1);
        }

        public static void WriteElement(string label, string text)
        {
            XmlNode n = saveDoc.CreateElement(label);
            n.InnerText = text;
            loader.curXmlParent.AppendChild(n);
        }

        public static XmlNode NodeAt(string label) => loader.curXmlParent?[label];

        public static void SaveToFile(string file, string rootName, IExposable root)
        {
            saveDoc = new XmlDocument();
            loader.curXmlParent = saveDoc.AppendChild(saveDoc.CreateElement(rootName));
            mode = LoadSaveMode.Saving;
            try { root.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; }
            saveDoc.Save(file);
        }

        /// <summary>Loads the file into root: variables first, then references, then post-load init.</summary>
        public static void LoadFromFile(string file, string rootName, IExposable root)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            loadedExposables.Clear();
            refIds.Clear();
            refIdLists.Clear();
            referenceables.Clear();
            foreach (RimWorld.Faction f in RimWorld.Faction.All) referenceables[f.GetUniqueLoadID()] = f;
            try
            {
                loader.curXmlParent = doc.DocumentElement;
                mode = LoadSaveMode.LoadingVars;
                root.ExposeData();
                loadedExposables.Insert(0, (root, ""));
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach ((IExposable obj, string objPath) in loadedExposables.ToList())
                    {
                        path.Clear();
                        if (objPath.Length > 0) path.AddRange(objPath.Split('/'));
                        obj.ExposeData();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                path.Clear();
                loader.curXmlParent = null;
            }
        }

        public static void RegisterLoaded(IExposable obj)
        {
            loadedExposables.Add((obj, string.Join("/", path)));
            if (obj is ILoadReferenceable r) referenceables[r.GetUniqueLoadID()] = r;
        }

        public static void RecordRefId(string label, string id) { refIds[CurPath(label)] = id; }
        public static void RecordRefIds(string label, List<string> ids) { refIdLists[CurPath(label)] = ids; }
        public static List<string> RefIdsFor(string label) => refIdLists.TryGetValue(CurPath(label), out List<string> ids) ? ids : null;

        public static T ResolveRef<T>(string label) where T : class =>
            refIds.TryGetValue(CurPath(label), out string id) ? ResolveId<T>(id) : null;

        public static T ResolveId<T>(string id) where T : class =>
            id != null && referenceables.TryGetValue(id, out ILoadReferenceable r) ? r as T : null;
    }

    public static class ScribeValueText
    {
        public static string ToText(object value)
        {
            switch (value)
            {
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case Rot4 r: return r.rotInt.ToString();
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            if (type == typeof(Rot4)) return new Rot4(int.Parse(text));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// Writes any non-null value; the game skips a value equal to defaultValue unless forceSave
        /// is set, so this stub saves more elements than the game.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.WriteElement(label, ScribeValueText.ToText(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode n = Scribe.NodeAt(label);
                value = n == null ? defaultValue : (T)ScribeValueText.FromText(n.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.WriteElement(label, value.defName);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode n = Scribe.NodeAt(label);
                value = n == null ? null : (T)GenDefDatabase.GetDefSilentFail(typeof(T), n.InnerText);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null) Scribe.WriteElement(label, refee.GetUniqueLoadID());
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars) Scribe.RecordRefId(label, Scribe.NodeAt(label)?.InnerText);
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs) refee = Scribe.ResolveRef<T>(label);
        }
    }

    /// <summary>A target is saved as its thing's reference, or else as its cell.</summary>
    public static class Scribe_TargetInfo
    {
        public static void Look(ref LocalTargetInfo value, string label)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.WriteElement(label, value.HasThing ? value.Thing.GetUniqueLoadID() : value.Cell.ToString());
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                string text = Scribe.NodeAt(label)?.InnerText;
                if (text == null) return;
                if (text.StartsWith("(")) value = IntVec3.FromString(text);
                else Scribe.RecordRefId(label, text);
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && Scribe.ResolveRef<Thing>(label) is Thing thing) value = thing;
        }
    }

    public static class ScribeExtractor
    {
        /// <summary>Makes the node's class (its Class attribute, else T) and loads its variables.</summary>
        public static T SaveableFromNode<T>(XmlNode subNode, object[] ctorArgs)
        {
            Type type = subNode.Attributes?["Class"] != null ? DirectXmlToObject.GetType(subNode.Attributes["Class"].Value) : typeof(T);
            var obj = (IExposable)Activator.CreateInstance(type, ctorArgs ?? new object[0]);
            XmlNode saved = Scribe.loader.curXmlParent;
            Scribe.loader.curXmlParent = subNode;
            try { obj.ExposeData(); }
            finally { Scribe.loader.curXmlParent = saved; }
            Scribe.RegisterLoaded(obj);
            return (T)obj;
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target == null) return;
                Scribe.EnterNode(label);
                ((XmlElement)Scribe.loader.curXmlParent).SetAttribute("Class", target.GetType().FullName);
                try { ((IExposable)target).ExposeData(); }
                finally { Scribe.ExitNode(); }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode n = Scribe.NodeAt(label);
                if (n == null) return;
                Scribe.EnterNode(label);
                try { target = ScribeExtractor.SaveableFromNode<T>(n, ctorArgs.Length > 0 ? ctorArgs : null); }
                finally { Scribe.ExitNode(); }
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                Scribe.EnterNode(label);
                try { for (int i = 0; i < list.Count; i++) LookItem(list, i, lookMode, ctorArgs); }
                finally { Scribe.ExitNode(); }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode n = Scribe.NodeAt(label);
                if (n == null) { list = null; return; }
                list = new List<T>();
                Scribe.EnterNode(label);
                try
                {
                    int count = n.ChildNodes.OfType<XmlElement>().Count();
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(default);
                        LookItem(list, i, lookMode, ctorArgs);
                    }
                }
                finally { Scribe.ExitNode(); }
            }
        }

        private static void LookItem<T>(List<T> list, int i, LookMode lookMode, object[] ctorArgs)
        {
            string label = "li";
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode node = Scribe.loader.curXmlParent.ChildNodes.OfType<XmlElement>().ElementAt(i);
                XmlNode saved = Scribe.loader.curXmlParent;
                var holder = new XmlDocument().CreateElement("x");
                Scribe.loader.curXmlParent = holder;
                holder.AppendChild(holder.OwnerDocument.ImportNode(node, true));
                try { list[i] = LookOne(list[i], label + i, lookMode, ctorArgs, label); }
                finally { Scribe.loader.curXmlParent = saved; }
            }
            else list[i] = LookOne(list[i], label + i, lookMode, ctorArgs, label);
        }

        private static T LookOne<T>(T item, string pathLabel, LookMode lookMode, object[] ctorArgs, string nodeLabel)
        {
            if (lookMode == LookMode.Deep)
            {
                if (Scribe.mode == LoadSaveMode.Saving) Scribe_Deep.Look(ref item, nodeLabel);
                else
                {
                    XmlNode n = Scribe.NodeAt(nodeLabel);
                    Scribe.PushPath(pathLabel);
                    try { item = ScribeExtractor.SaveableFromNode<T>(n, ctorArgs.Length > 0 ? ctorArgs : null); }
                    finally { Scribe.PopPath(); }
                }
            }
            else if (lookMode == LookMode.Def)
            {
                Def d = item as Def;
                if (Scribe.mode == LoadSaveMode.Saving) Scribe.WriteElement(nodeLabel, d?.defName ?? "null");
                else item = (T)(object)GenDefDatabase.GetDefSilentFail(typeof(T), Scribe.NodeAt(nodeLabel).InnerText);
            }
            else if (lookMode == LookMode.Reference)
            {
                // Loading leaves reference items at their default; the game resolves them in the
                // cross-reference pass.
                if (Scribe.mode == LoadSaveMode.Saving) Scribe.WriteElement(nodeLabel, ((ILoadReferenceable)item).GetUniqueLoadID());
            }
            else Scribe_Values.Look(ref item, nodeLabel);
            return item;
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            List<K> keys = null;
            List<V> values = null;
            Look(ref dict, label, keyLookMode, valueLookMode, ref keys, ref values);
        }

        /// <summary>Saved as a keys list and a values list; reference keys are resolved in the cross-reference pass.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode, ref List<K> keysWorkingList, ref List<V> valuesWorkingList)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                keysWorkingList = dict.Keys.ToList();
                valuesWorkingList = dict.Values.ToList();
            }
            if (Scribe.mode == LoadSaveMode.Saving || Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars && Scribe.NodeAt(label) == null) { dict = null; return; }
                Scribe.EnterNode(label);
                try
                {
                    if (keyLookMode == LookMode.Reference)
                    {
                        var ids = keysWorkingList?.Select(k => ((ILoadReferenceable)k).GetUniqueLoadID()).ToList();
                        if (Scribe.mode == LoadSaveMode.Saving) Scribe.EnterNode("keys");
                        if (Scribe.mode == LoadSaveMode.Saving) { foreach (string id in ids) Scribe.WriteElement("li", id); Scribe.ExitNode(); }
                        else Scribe.RecordRefIds("keys", Scribe.NodeAt("keys").ChildNodes.OfType<XmlElement>().Select(e => e.InnerText).ToList());
                    }
                    else Look(ref keysWorkingList, "keys", keyLookMode);
                    Look(ref valuesWorkingList, "values", valueLookMode);
                }
                finally { Scribe.ExitNode(); }
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    dict = new Dictionary<K, V>();
                    if (keyLookMode != LookMode.Reference)
                        for (int i = 0; i < keysWorkingList.Count; i++) dict[keysWorkingList[i]] = valuesWorkingList[i];
                    else pendingValues[Scribe.CurPath(label)] = valuesWorkingList;
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && keyLookMode == LookMode.Reference && dict != null)
            {
                List<string> ids = Scribe.RefIdsFor(label + "/keys");
                var vals = (List<V>)pendingValues[Scribe.CurPath(label)];
                for (int i = 0; i < ids.Count; i++)
                {
                    K key = Scribe.ResolveId<object>(ids[i]) is K k ? k : default;
                    if (key != null) dict[key] = vals[i];
                }
            }
        }

        private static readonly Dictionary<string, object> pendingValues = new Dictionary<string, object>();
    }
}
