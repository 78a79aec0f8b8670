/*
 * Tests item classification on hand-built items instead of prefabs. Make builds a bare Item from a
 * name and '+'-joined parts, each adding a tag, a component or a prompt. One theory checks whether
 * a Hat_Crab holder may use the item, and the other whether GobelinDiet.IsPackagedFood counts it.
 */
using System;
using Peak.Afflictions;
using PeakClassMod.Utils;
using UnityEngine;
using Xunit;

namespace PeakClassMod.Tests
{
    public class ItemRuleTests : Host
    {
        /// <summary>An item of that name made of the '+'-joined parts (tags, actions, use animation, prompt).</summary>
        private static Item Make(string name, string parts)
        {
            Item item = new GameObject(name).AddComponent<Item>();
            item.UIData.itemName = name;
            // RemoveEmptyEntries means an empty parts string gives an item with only its name.
            foreach (string part in parts.Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                switch (part)
                {
                    case "packaged": item.itemTags |= ItemTags.Packaged; break;
                    case "berry": item.itemTags |= ItemTags.Berry; break;
                    case "meat": item.itemTags |= ItemTags.Meat; break;
                    case "hunger": item.gameObject.AddComponent<Action_RestoreHunger>(); break;
                    case "drink": item.gameObject.AddComponent<ItemUseFeedback>().useAnimation = "PlayerDrink"; break;
                    case "eat": item.UIData.mainInteractPrompt = "Eat"; break;
                    case "fasterboi":
                        item.gameObject.AddComponent<Action_ApplyAffliction>().extraAfflictions = new Affliction[] { new Affliction_FasterBoi() };
                        break;
                    default:
                        // Any other part is read as a status type name, ignoring case, and added
                        // as a -0.1 change; "cold" gives a Cold change, "poison" a Poison one, and
                        // an unknown name makes Enum.Parse throw.
                        var status = item.gameObject.AddComponent<Action_ModifyStatus>();
                        status.statusType = Enum.Parse<CharacterAfflictions.STATUSTYPE>(part, true);
                        status.changeAmount = -0.1f;
                        break;
                }
            }
            return item;
        }

        /// <summary>
        /// The rows show that both names and parts decide: an empty Gizmo may be used but an empty
        /// Granola is blocked, and a Cold change passes while a Poison change is blocked.
        /// </summary>
        [Theory]
        [InlineData("RopeSpool", "", false)]
        [InlineData("RopeSpool", "hunger", true)]
        [InlineData("Gizmo", "cold", false)]
        [InlineData("Gizmo", "poison", true)]
        [InlineData("Gizmo", "meat", true)]
        [InlineData("Gizmo", "drink", true)]
        [InlineData("Gizmo", "fasterboi", true)]
        [InlineData("Gizmo", "eat", true)]
        [InlineData("Granola", "", true)]
        [InlineData("Gizmo", "", false)]
        public void TechPriestIsRefusedTheItemsTechPriestBlockerFlags(string name, string parts, bool blocked)
        {
            Character techPriest = SpawnLocal("Hat_Crab", inAirport: true);
            Item item = Make(name, parts);
            // The holder is set so that CanUsePrimary is judged for the Tech Priest.
            item.holderCharacter = techPriest;
            Assert.Equal(!blocked, item.CanUsePrimary());
        }

        /// <summary>
        /// Per the rows, a packaged tag, hunger restore, drink animation or the name Chocolate
        /// counts, but a FirstAidKit name, a poison change, the berry tag or a ChainShooter(Clone)
        /// name cancels it.
        /// </summary>
        [Theory]
        [InlineData("Gizmo", "packaged", true)]
        [InlineData("Gizmo", "hunger", true)]
        [InlineData("Gizmo", "drink", true)]
        [InlineData("Chocolate", "", true)]
        [InlineData("Gizmo", "", false)]
        [InlineData("Cannon", "", false)]
        [InlineData("FirstAidKit", "packaged", false)]
        [InlineData("Gizmo", "packaged+poison", false)]
        [InlineData("Gizmo", "packaged+berry", false)]
        [InlineData("ChainShooter(Clone)", "packaged", false)]
        public void GobelinDietCountsPackagedFoodOnlyWhenNeitherMedicalNorNatural(string name, string parts, bool packaged)
        {
            Assert.Equal(packaged, GobelinDiet.IsPackagedFood(Make(name, parts)));
        }
    }
}
