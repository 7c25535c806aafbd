/*
 * Carries a command's outcome as a readonly pair: a success flag, and an error message that only a
 * failed result sets.
 */
namespace CircuitTycoon.Sim
{
    public readonly struct CommandResult
    {
        public static readonly CommandResult Success = new CommandResult(true, null);

        public readonly bool Ok;
        public readonly string Error;

        private CommandResult(bool ok, string error) { Ok = ok; Error = error; }

        public static CommandResult Fail(string error) => new CommandResult(false, error);

        public override string ToString() => Ok ? "OK" : Error;
    }
}
