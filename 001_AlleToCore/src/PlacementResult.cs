/*
 * Carries the outcome of a placement check: success with the accepted spec, or a refusal with a
 * reason and, optionally, the spec.
 */
namespace AlleTo.Core
{
    public sealed class PlacementResult
    {
        public bool Ok;
        public string Reason;          // machine-readable
        public StructureSpec Spec;

        public static PlacementResult Success(StructureSpec spec) => new PlacementResult { Ok = true, Spec = spec };
        /// <summary>
        /// The spec defaults to null, which ToString prints as an empty string.
        /// </summary>
        public static PlacementResult Fail(string reason, StructureSpec spec = null) =>
            new PlacementResult { Ok = false, Reason = reason, Spec = spec };

        public override string ToString() => Ok ? $"ok {Spec}" : $"refused '{Reason}' {Spec}";
    }
}
