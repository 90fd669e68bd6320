/*
 * Pairs a status kind with a value, sensitivity and feelings curve; only the kind is set by the
 * constructor.
 */
namespace Dornenor.Behavior {
    public class Status {
        public StatusKind Kind;
        public float Value;
        public float Sensitivity;
        public FeelingsCurve FeelingsCurve;

        public Status(StatusKind kind) {
            this.Kind = kind;
        }
    }
}
