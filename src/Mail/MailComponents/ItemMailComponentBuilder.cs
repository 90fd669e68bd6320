/*
 * ItemMailComponent reads an optional claimed icon and a list of item stacks from mail config,
 * spawning each stack through the item database. ItemMailComponentBuilder creates it for the
 * itemMail code returned by both Kind and KindCode.
 */
using System;
using System.Linq;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Mail.MailComponents {
    public sealed class ItemMailComponent {
        public string ClaimedIcon { get; private set; }
        public ItemStack[] Items { get; private set; }

        public ItemMailComponent(Blob config) {
            ClaimedIcon = config.GetString("claimedIcon", "");
            Items = config.FetchList("items").Select(x => GameContext.ItemDatabase.SpawnItemStack(x.Blob(), null)).ToArray();
            // Exactly Constants.MaxItemsPerMail stacks are allowed; one more makes the constructor
            // throw.
            if (Items.Length > Constants.MaxItemsPerMail) {
                throw new Exception("Too many items attached to a single mail: " + Items.Length + " max is: " + Constants.MaxItemsPerMail);
            }
        }
    }

    [Obfuscation(Exclude = true)]
    public sealed class ItemMailComponentBuilder : IComponentBuilder {
        public string Kind() {
            return "itemMail";
        }

        public static string KindCode() {
            return "itemMail";
        }

        public object Instance(Blob config) {
            return new ItemMailComponent(config);
        }
    }
}
