namespace Norretro.Contracts.Actions
{
    public static class NormalActionKinds
    {
        public const string Save = "save";
        public const string Load = "load";

        /// <summary>
        /// True for saving and loading the world; callers check for null first.
        /// </summary>
        public static bool IsSaveLifecycle(string? actionKind) => actionKind is Save or Load;
    }
}
