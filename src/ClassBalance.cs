/*
 * Collects the gameplay tuning values for all classes as compile-time constants, grouped by class.
 * Handlers such as WolfHandler read them by name, for example the wolf's day climb and night
 * sprint multipliers. Because they are const, C# copies each value into every assembly that uses
 * it at compile time. A changed value therefore reaches that code only after it is rebuilt.
 */
namespace PeakClassMod
{
    /// <summary>
    /// Alle gameplay-balans-constanten op één plek.
    /// </summary>
    public static class ClassBalance
    {
        /// <summary>Blaaspijp: naam van de heal-dart.</summary>
        public const string BLOWGUN = "HealingDart Variant";

        // ── Goblin / Little Person ───────────────────────────────────────────
        public const float GOBELIN_SIZE = 0.5f;
        public const float GOBELIN_CURSE_PER_SHOT = 0.05f;

        // ── Astronaut ────────────────────────────────────────────────────────
        public const float ASTRONAUT_JUMP_IMPULSE = 1200f;
        public const float ASTRONAUT_SPRINT_MULT = 1.7f;
        public const float ASTRONAUT_HUNGER_MULT = 1.3f;
        public const float ASTRONAUT_MAX_WALK_SPEED = 1.6f;
        public const float ASTRONAUT_LOW_GRAV_DURATION = 1.8f;

        // ── General ──────────────────────────────────────────────────────────
        public const float GENERAL_CURSE_MIN = 0.35f;
        /// <summary>
        /// A multiplier above 1 raises the value it scales and one below 1 lowers it; 0.75 leaves
        /// three quarters.
        /// </summary>
        public const float GENERAL_HUNGER_MULT = 2f;
        public const float GENERAL_WEIGHT_MULT = 2f;
        public const float GENERAL_SPEED_MULT = 0.75f;

        // ── Medic ────────────────────────────────────────────────────────────
        public const float MEDIC_CURSE = 0.15f;
        public const int MEDIC_MAX_HEALS = 10;
        /// <summary>
        /// Written as 1/10 so it equals 0.1. With MEDIC_MAX_HEALS at 10, ten heals of this amount
        /// add up to exactly 1.
        /// </summary>
        public const float MEDIC_HEAL_AMOUNT = 1f / 10f;
        public const float MEDIC_HEAL_COOLDOWN = 1f;

        // ── Scout ────────────────────────────────────────────────────────────
        public const float SCOUT_STAMINA_MULT = 0.8f;
        public const float SCOUT_HUNGER_MULT = 1.7f;
        public const float SCOUT_WEIGHT_MULT = 0.5f;

        // ── Rogue ────────────────────────────────────────────────────────────
        public const float ROGUE_STAMINA_MULT = 1.7f;
        public const int ROGUE_EXTRA_JUMPS = 2;

        // ── Greatepee ────────────────────────────────────────────────────────
        public const float GREATEPEE_SLEEP_MIN = 30f;
        /// <summary>
        /// Together with GREATEPEE_SLEEP_MIN this gives a range of 30 to 60.
        /// </summary>
        public const float GREATEPEE_SLEEP_MAX = 60f;
        /// <summary>Status-duur bij lang slapen.</summary>
        public const float GREATEPEE_EFFECT_DURATION = 99999f;

        // ── Mushroom / Shroomie ──────────────────────────────────────────────
        public const float MUSHROOM_STAMINA_COOLDOWN = 10f;
        public const float MUSHROOM_CURSE_AMOUNT = 0.02f;

        // ── Items ────────────────────────────────────────────────────────────
        public const float ITEM_REQUEST_DELAY = 0.3f;
        public const float ITEM_GIVE_COOLDOWN = 2f;
        public const float ITEM_CACHE_DURATION = 300f;
        public const float SIZE_CHECK_INTERVAL = 0.5f;

        // ── Tech Priest ──────────────────────────────────────────────────────
        public const float TECH_PRIEST_HUNGER_MULT = 1.5f;

        // ── Wolf, Cook, Jester ───────────────────────────────────────────────
        public const float WOLF_CLIMB_SPEED_MULT = 1.3f;
        /// <summary>
        /// WolfHandler multiplies the base sprint multiplier by this at night, so a base of 2
        /// becomes 2.6. By day it applies WOLF_CLIMB_SPEED_MULT to climb speed instead. Both are
        /// applied to bases read once, so they never stack.
        /// </summary>
        public const float WOLF_SPRINT_SPEED_MULT = 1.3f;
        public const float WOLF_HUNGER_MULT = 1.3f;
        /// <summary>Freq. of damage/heal ticks (Wolf Night/Day).</summary>
        public const float WOLF_EFFECT_TICK_INTERVAL = 3f;
        public const float COOK_HUNGER_MULT = 1.3f;
        public const float COOK_STAMINA_BONUS = 0.25f;
        public const float JESTER_COOLDOWN = 60f;
        /// <summary>
        /// Twice JESTER_COOLDOWN.
        /// </summary>
        public const float JESTER_COIN_COOLDOWN = 120f;
        /// <summary>Duur status na coin flip.</summary>
        public const float JESTER_COIN_BUFF_DURATION = 7f;
        public const float JESTER_DAMAGE_TAKEN_MULT = 1.2f;
        /// <summary>Roll buff: kosten tijdens spurt.</summary>
        public const float JESTER_ROLL_STAMINA_COST = 0.4f;
        public const float JESTER_ROLL_HUNGER_COST = 0.1f;

        // ── Plague ──────────────────────────────────────────────────────────
        public const int PLAGUE_MAX_TICKS = 3;
        public const float PLAGUE_TICK_EXTRA_STAMINA = 0.05f;
        public const float PLAGUE_TICK_WEIGHT_MIN = 0.05f;
        /// <summary>
        /// The upper bound paired with PLAGUE_TICK_WEIGHT_MIN, giving a range of 0.05 to 0.2.
        /// </summary>
        public const float PLAGUE_TICK_WEIGHT_MAX = 0.2f;
        public const float PLAGUE_TICK_GROWTH_DURATION = 300f;
        public const float PLAGUE_AUTO_REGEN_DELAY = 60f;
        public const float PLAGUE_BLEED_PER_SECOND = 0.008f;
        public const float PLAGUE_ACTIVE_COOLDOWN = 900f;
        public const float PLAGUE_CUREALL_DAMAGE = 0.4f;
        public const float PLAGUE_ALLY_TICK_HEAL = 1f;
    }
}
