namespace Norretro.Contracts.Actions
{
    public static class NormalActionKinds
    {
        public const string Save = "save";

        /// <summary>
        /// True for saving the world; callers check for null first.
        /// </summary>
        public static bool IsSaveLifecycle(string? actionKind) => actionKind is Save;
    }
}
