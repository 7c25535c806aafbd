/*
 * Definition of one staff role: its display name, base wage, description and whether it is
 * available.
 */
using Newtonsoft.Json;

namespace CircuitTycoon.Sim
{
    public sealed class RoleDef
    {
        public StaffRole Role;
        public string Name = null!;
        /// <summary>Cents per day at skill three.</summary>
        public long BaseWage;
        public string Description = "";
        public bool Available = true;
    }
}
