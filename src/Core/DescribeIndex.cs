/*
 * Shared vocabulary for the config api. It holds the string names of the api's members, the fixed
 * slot positions inside the string-array records it passes around, the ISyncedEntry contract for
 * one synced entry, and the enums for join judgement, change scope and value source. Only
 * constants, an interface and enums are declared here, so nothing in it runs.
 */
namespace PeldeBex.Core
{
    /// <summary>Member names of the config api.</summary>
    internal static class ConfigApiNames
    {
        public const string ApiVersion = "ApiVersion";
        public const string Guid = "Guid";
        public const string Name = "Name";
        public const string ModVersion = "ModVersion";
        public const string Active = "Active";
        public const string Keys = "Keys";
        public const string Describe = "Describe";
        public const string Options = "Options";
        public const string Values = "Values";
        public const string Connected = "Connected";
        public const string Role = "Role";
        public const string World = "World";
        public const string CanChangeServer = "CanChangeServer";
        public const string Request = "Request";
        public const string LastResult = "LastResult";
        public const string OnResult = "OnResult";
        public const string OnChanged = "OnChanged";
        public const string ChangeCounter = "ChangeCounter";
    }

    /// <summary>Slot names inside one Describe record. Never a value.</summary>
    internal static class DescribeIndex
    {
        /// <summary>
        /// Slots are zero-based array positions, so TypeName is the first string in a Describe
        /// record.
        /// </summary>
        public const int TypeName = 0;
        public const int Default = 1;
        public const int Description = 2;
        public const int Acceptable = 3;
        public const int Min = 4;
        public const int Max = 5;
        /// <summary>
        /// One past the last slot, so a Describe record is a string array of 6 with Max at index 5.
        /// </summary>
        public const int Length = 6;
    }

    /// <summary>One synced config entry, as the config api sees it.</summary>
    internal interface ISyncedEntry
    {
        string Key { get; }
        System.Type ValueType { get; }
        string Description { get; }
        string Serialize();
        string DefaultText { get; }
        string EffectiveText();
        bool HasOverride { get; }
        string OverrideText { get; }
        string Validate(string text, out string canonical);
        void SetServerValue(string text);
        void Unlock();
        void SetOverride(string textOrNull);
        void SetFileValue(string text);
        /// <summary>
        /// The array returned here is the Describe record whose slots DescribeIndex names.
        /// </summary>
        string[] Describe();
        string[] Options();
    }

    /// <summary>How a joining peer was judged.</summary>
    internal enum JoinOutcome
    {
        /// <summary>
        /// The numbers are written out, so reordering the members does not change any value.
        /// </summary>
        Validated = 0,
        JoinsWithoutMod = 1,
        Refused = 2,
    }

    /// <summary>Slot names inside one Values record: every value a surface shows.</summary>
    internal static class ValuesIndex
    {
        public const int Local = 0;
        public const int ServerDefault = 1;
        public const int WorldOverride = 2;
        public const int Effective = 3;
        public const int Source = 4;
        /// <summary>
        /// A Values record holds 5 slots, with Source last at index 4.
        /// </summary>
        public const int Length = 5;
    }

    /// <summary>Slot names inside one Result record and one OnResult call.</summary>
    internal static class ResultIndex
    {
        public const int Counter = 0;
        public const int Key = 1;
        public const int Scope = 2;
        public const int Status = 3;
        public const int Message = 4;
        /// <summary>
        /// Result records and OnResult calls share this layout of 5 slots, so the same index reads
        /// a field from either.
        /// </summary>
        public const int Length = 5;
    }

    /// <summary>Role names.</summary>
    internal static class RoleNames
    {
        public const string None = "none";
        public const string Solo = "solo";
        public const string Host = "host";
        public const string Dedicated = "dedicated";
        public const string Client = "client";
    }

    /// <summary>Where a change request is applied.</summary>
    internal enum SetScope
    {
        World = 0,
        Server = 1,
        ClearWorld = 2,
    }

    /// <summary>Which layer a value comes from.</summary>
    internal enum ValueSource
    {
        ServerDefault = 0,
        World = 1,
        Local = 2,
    }
}
