/*
 * Staff record holding skill, job count, assignment and cart-run state; speed and wage both derive
 * from skill.
 */
using System;
using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    public sealed class StaffMember
    {
        public const int MaxSkill = 5;

        public int Id;
        public string Name = null!;
        public StaffRole Role;
        public int Skill;
        public int Jobs;
        public int AssignedTo;
        public CartPhase Cart;
        public bool CartCollect;
        public string CartItem = null!;
        public int CartCount;
        public int CartTarget;
        public List<GridPos> CartPath = null!;
        public int CartTicks;
        public int CartLegTicks;

        /// <summary>
        /// Skill 0 gives 0.7, skill 3 gives 1.15 and skill 5 gives 1.45.
        /// </summary>
        public double SpeedFactor => 0.7 + 0.15 * Skill;

        /// <summary>
        /// Dividing by 1.15 makes skill three pay exactly the role's base wage, while skill 5 pays
        /// 1.45/1.15 of it, about 126%.
        /// </summary>
        public long Wage(ContentDatabase content) => (long)Math.Round(content.Role(Role).BaseWage * SpeedFactor / 1.15);

        public string Stars => new string('*', Skill) + new string('-', MaxSkill - Skill);
    }
}
