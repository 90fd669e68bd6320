/*
 * An inventory item that carries one mail message plus a receiver name and round-trips both
 * through blobs. The constructor hands straight to Restore, which loads the "mail" sub-blob
 * through the game's mail database (or starts a fresh MailItem), reads "receiver" with an empty
 * default and only then lets the base class restore. Store writes the same two keys after the base
 * data. Drawing uses the builder's renderer, and the update, control and placement-preview hooks
 * do nothing.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Mail;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Items
{
	internal sealed class PhysicalMailItem : Item {
		private readonly PhysicalMailItemBuilder _builder;
		public MailItem Mail;
		public string Reciever;

		public PhysicalMailItem(PhysicalMailItemBuilder builder, ItemConfiguration config, Blob blob)
			: base(KindCode())
		{
			_builder = builder;
			Restore(config, blob);
		}

		public override string GetItemCode()
		{
			return "dornenor.item.tool.Mail";
		}

        public override void Store(Blob blob) {
            base.Store(blob);
            Mail.Store(blob.FetchBlob("mail"));
            blob.SetString("receiver", Reciever);
        }

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
        }

		/// <summary>
		/// Copies configuration, mail reference and Reciever.
		/// </summary>
		protected override void AssignFrom(Item item)
		{
			// The cast throws if AssignFrom is handed an item of any other type, so callers must
			// only copy between mail items.
			var mailItem = (PhysicalMailItem)item;
			Configuration = mailItem.Configuration;
			Mail = mailItem.Mail;
			Reciever = mailItem.Reciever;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
		{
			return false;
		}

		public override ItemRenderer FetchRenderer()
		{
			return _builder.Renderer;
		}

		public static string KindCode()
		{
			return "dornenor.item.Mail";
		}

		public override void Restore(ItemConfiguration configuration, Blob blob) {
            // A blob without a "mail" entry still yields a MailItem, so Store and Same have an
            // object to call into.
            if (blob.Contains("mail")) {
                Blob mailBlob = blob.GetBlob("mail");
                Mail = GameContext.MailDatabase.CreateMail(mailBlob, null);
            } else {
                Mail = new MailItem();
            }
			Reciever = blob.GetString("receiver", "" );
			// Base restore runs last, after the mail and receiver fields are filled in.
			base.Restore(configuration, blob);
		}

		/// <summary>
		/// Only the mail decides sameness: two mail items with different receivers but matching
		/// mail compare as the same.
		/// </summary>
		public override bool Same(Item item) {
			var mailItem = item as PhysicalMailItem;
			if (mailItem == null) {
				return false;
			}
			return Mail.Same(mailItem.Mail);
		}

		public override bool HasAssociatedToolComponent(Components components)
		{
			return false;
		}
	}
}
