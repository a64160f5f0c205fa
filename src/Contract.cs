/*
 * Moves one region's contract state between the in-memory Contract and SideLoader's per-character
 * save data. Each region has its own save extension class with identical fields, tied to a fixed
 * index for Expansion.At. On load, Read builds a Contract from the stored extension, and
 * ApplyLoadedSave hands it to the region's hunt. On save, Save copies the hunt's current Contract
 * into the public fields of the extension. Both directions run only on the world host and only
 * when Expansion.At returns a hunt; otherwise Save writes the stored contract back.
 */
using SideLoader.SaveData;

namespace RalneLin
{
    /// <summary>
    /// Plain state object; a new instance has every flag false, every number zero and both strings
    /// null.
    /// </summary>
    internal sealed class Contract
    {
        /// <summary>
        /// Read as game-time values, as the configuration text describes for restock and hunt
        /// hours.
        /// </summary>
        public double NextRestock, Deadline;
        public int Reward;
        public bool Active, Completed, Expired, Timed;
        public string TargetUid, TargetName;
    }

    /// <summary>
    /// Region index 0; the five classes differ only in this index and in the type passed to
    /// TryLoadExtension.
    /// </summary>
    public sealed class CierzoBountySave : PlayerSaveExtension
    {
        public double NextRestock, Deadline;
        public int Reward;
        public bool Active, Completed, Expired, Timed;
        public string TargetUid, TargetName;
        /// <summary>
        /// Returns a default Contract when no saved data exists for this character's UID, so
        /// callers never receive null.
        /// </summary>
        internal static Contract Read(Character character)
        {
            var data = TryLoadExtension<CierzoBountySave>(character.UID);
            return data == null ? new Contract() : new Contract {NextRestock = data.NextRestock, Reward = data.Reward, Active = data.Active, Completed = data.Completed, Expired = data.Expired, Timed = data.Timed, Deadline = data.Deadline, TargetUid = data.TargetUid, TargetName = data.TargetName};
        }
        public override void ApplyLoadedSave(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(0);
            // Loads only when Save(character) returns null for this character; a non-null result
            // leaves the stored data unapplied.
            if (isWorldHost && hunt != null && hunt.Save(character) == null) hunt.Load(character, Read(character));
        }
        public override void Save(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(0);
            // Non-hosts and a missing hunt both yield null here.
            var state = isWorldHost && hunt != null ? hunt.Save(character) : null;
            // When nothing is returned, the stored contract is written back as it was.
            if (state == null) state = Read(character);
            // Field-by-field copy; a field added to Contract must be added here, in Read, and in
            // all five classes.
            NextRestock = state.NextRestock; Reward = state.Reward; Active = state.Active; Completed = state.Completed; Expired = state.Expired; Timed = state.Timed; Deadline = state.Deadline;
            TargetUid = state.TargetUid; TargetName = state.TargetName;
        }
    }

    /// <summary>
    /// Region index 1; same flow as the index 0 class.
    /// </summary>
    public sealed class EnmerkarBountySave : PlayerSaveExtension
    {
        public double NextRestock, Deadline;
        public int Reward;
        public bool Active, Completed, Expired, Timed;
        public string TargetUid, TargetName;
        internal static Contract Read(Character character)
        {
            var data = TryLoadExtension<EnmerkarBountySave>(character.UID);
            return data == null ? new Contract() : new Contract {NextRestock = data.NextRestock, Reward = data.Reward, Active = data.Active, Completed = data.Completed, Expired = data.Expired, Timed = data.Timed, Deadline = data.Deadline, TargetUid = data.TargetUid, TargetName = data.TargetName};
        }
        public override void ApplyLoadedSave(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(1);
            // Same guard as the index 0 class: applied only on the host and when Save(character)
            // returns null.
            if (isWorldHost && hunt != null && hunt.Save(character) == null) hunt.Load(character, Read(character));
        }
        public override void Save(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(1);
            var state = isWorldHost && hunt != null ? hunt.Save(character) : null;
            // Writes the stored contract back when the hunt reports nothing to save.
            if (state == null) state = Read(character);
            NextRestock = state.NextRestock; Reward = state.Reward; Active = state.Active; Completed = state.Completed; Expired = state.Expired; Timed = state.Timed; Deadline = state.Deadline;
            TargetUid = state.TargetUid; TargetName = state.TargetName;
        }
    }

    /// <summary>
    /// Region index 2; same flow as the index 0 class.
    /// </summary>
    public sealed class HallowedMarshBountySave : PlayerSaveExtension
    {
        public double NextRestock, Deadline;
        public int Reward;
        public bool Active, Completed, Expired, Timed;
        public string TargetUid, TargetName;
        internal static Contract Read(Character character)
        {
            var data = TryLoadExtension<HallowedMarshBountySave>(character.UID);
            return data == null ? new Contract() : new Contract {NextRestock = data.NextRestock, Reward = data.Reward, Active = data.Active, Completed = data.Completed, Expired = data.Expired, Timed = data.Timed, Deadline = data.Deadline, TargetUid = data.TargetUid, TargetName = data.TargetName};
        }
        public override void ApplyLoadedSave(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(2);
            // Loads only on the host and only when Save(character) returns null.
            if (isWorldHost && hunt != null && hunt.Save(character) == null) hunt.Load(character, Read(character));
        }
        public override void Save(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(2);
            var state = isWorldHost && hunt != null ? hunt.Save(character) : null;
            // Writes the stored contract back when the hunt reports nothing to save.
            if (state == null) state = Read(character);
            NextRestock = state.NextRestock; Reward = state.Reward; Active = state.Active; Completed = state.Completed; Expired = state.Expired; Timed = state.Timed; Deadline = state.Deadline;
            TargetUid = state.TargetUid; TargetName = state.TargetName;
        }
    }

    /// <summary>
    /// Region index 3; same flow as the index 0 class.
    /// </summary>
    public sealed class AbrassarBountySave : PlayerSaveExtension
    {
        public double NextRestock, Deadline;
        public int Reward;
        public bool Active, Completed, Expired, Timed;
        public string TargetUid, TargetName;
        internal static Contract Read(Character character)
        {
            var data = TryLoadExtension<AbrassarBountySave>(character.UID);
            return data == null ? new Contract() : new Contract {NextRestock = data.NextRestock, Reward = data.Reward, Active = data.Active, Completed = data.Completed, Expired = data.Expired, Timed = data.Timed, Deadline = data.Deadline, TargetUid = data.TargetUid, TargetName = data.TargetName};
        }
        public override void ApplyLoadedSave(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(3);
            // Loads only on the host and only when Save(character) returns null.
            if (isWorldHost && hunt != null && hunt.Save(character) == null) hunt.Load(character, Read(character));
        }
        public override void Save(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(3);
            var state = isWorldHost && hunt != null ? hunt.Save(character) : null;
            // Writes the stored contract back when the hunt reports nothing to save.
            if (state == null) state = Read(character);
            NextRestock = state.NextRestock; Reward = state.Reward; Active = state.Active; Completed = state.Completed; Expired = state.Expired; Timed = state.Timed; Deadline = state.Deadline;
            TargetUid = state.TargetUid; TargetName = state.TargetName;
        }
    }

    /// <summary>
    /// Region index 4; same flow as the index 0 class.
    /// </summary>
    public sealed class AntiquePlateauBountySave : PlayerSaveExtension
    {
        public double NextRestock, Deadline;
        public int Reward;
        public bool Active, Completed, Expired, Timed;
        public string TargetUid, TargetName;
        internal static Contract Read(Character character)
        {
            var data = TryLoadExtension<AntiquePlateauBountySave>(character.UID);
            return data == null ? new Contract() : new Contract {NextRestock = data.NextRestock, Reward = data.Reward, Active = data.Active, Completed = data.Completed, Expired = data.Expired, Timed = data.Timed, Deadline = data.Deadline, TargetUid = data.TargetUid, TargetName = data.TargetName};
        }
        public override void ApplyLoadedSave(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(4);
            // Loads only on the host and only when Save(character) returns null.
            if (isWorldHost && hunt != null && hunt.Save(character) == null) hunt.Load(character, Read(character));
        }
        public override void Save(Character character, bool isWorldHost)
        {
            var hunt = Expansion.At(4);
            var state = isWorldHost && hunt != null ? hunt.Save(character) : null;
            // Writes the stored contract back when the hunt reports nothing to save.
            if (state == null) state = Read(character);
            NextRestock = state.NextRestock; Reward = state.Reward; Active = state.Active; Completed = state.Completed; Expired = state.Expired; Timed = state.Timed; Deadline = state.Deadline;
            TargetUid = state.TargetUid; TargetName = state.TargetName;
        }
    }
}
