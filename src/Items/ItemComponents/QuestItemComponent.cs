/*
 * Tags an item as a quest item. The "questItem" builder creates a QuestItemComponent that stores
 * nothing from its blob, so only its presence on an item carries meaning.
 */
using System;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
	public class QuestItemComponent
	{
		public QuestItemComponent(Blob config)
		{
		}
	}

    [Obfuscation(Exclude = true)]
    public sealed class QuestItemComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "questItem";
        }

        public Object Instance(Blob config)
        {
            return new QuestItemComponent(config);
        }
    }
}
