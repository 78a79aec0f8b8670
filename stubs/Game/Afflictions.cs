// Stand-in for the game's afflictions (Peak.Afflictions): timed effects held in a character's
// affliction list, each with its plain effect on the character while applied.
using UnityEngine;

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public enum AfflictionType
        {
            PoisonOverTime, InfiniteStamina, FasterBoi, AddBonusStamina, RadiateInfiniteStam, HealAll,
            ClearAllStatus, NoHunger, Chaos, LowGravity, ZombieBite, Spores, Other
        }

        public Character character;
        public float totalTime;
        public float timeElapsed;

        public abstract AfflictionType GetAfflictionType();

        public virtual void OnApplied() { }

        public virtual void OnRemoved() { }

        public virtual void UpdateEffect() { }
    }

    public class Affliction_PoisonOverTime : Affliction
    {
        public float delayBeforeEffect;
        public float statusPerSecond;

        public Affliction_PoisonOverTime() { }

        public Affliction_PoisonOverTime(float totalTime, float delayBeforeEffect, float statusPerSecond)
        {
            this.totalTime = totalTime;
            this.delayBeforeEffect = delayBeforeEffect;
            this.statusPerSecond = statusPerSecond;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.PoisonOverTime;

        public override void UpdateEffect()
        {
            if (timeElapsed > delayBeforeEffect)
                character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, statusPerSecond * Time.deltaTime);
        }
    }

    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction_InfiniteStamina() { }

        public Affliction_InfiniteStamina(float totalTime) { this.totalTime = totalTime; }

        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;

        public override void OnApplied() => character.data.isInfiniteStamina = true;

        public override void UpdateEffect() => character.data.isInfiniteStamina = true;

        public override void OnRemoved() => character.data.isInfiniteStamina = false;
    }

    public class Affliction_FasterBoi : Affliction
    {
        public float moveSpeedMod = 1f;
        public float climbSpeedMod = 1f;

        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;

        public override void OnApplied()
        {
            character.refs.movement.movementModifier = moveSpeedMod;
            character.refs.climbing.climbSpeedModifier = climbSpeedMod;
        }

        public override void OnRemoved()
        {
            character.refs.movement.movementModifier = 1f;
            character.refs.climbing.climbSpeedModifier = 1f;
        }
    }

    public class Affliction_AddBonusStamina : Affliction
    {
        public float staminaAmount;

        public override AfflictionType GetAfflictionType() => AfflictionType.AddBonusStamina;

        public override void OnApplied() => character.AddExtraStamina(staminaAmount);
    }

    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStam;
    }

    public class Affliction_HealAll : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.HealAll;

        public override void OnApplied() => character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 1f);
    }

    public class Affliction_ClearAllStatus : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.ClearAllStatus;

        public override void OnApplied() => character.refs.afflictions.ClearAllStatus();
    }

    public class Affliction_NoHunger : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.NoHunger;
    }

    public class Affliction_Chaos : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Chaos;
    }

    public class Affliction_LowGravity : Affliction
    {
        public int lowGravAmount;

        public Affliction_LowGravity() { }

        public Affliction_LowGravity(int lowGravAmount, float totalTime)
        {
            this.lowGravAmount = lowGravAmount;
            this.totalTime = totalTime;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.LowGravity;
    }
}
