/*
 * Routes page switches in the in-game menu between the creative catalogue, inventory, collections,
 * achievements and recipe book controllers, and forwards lifecycle calls to all of them. The
 * constructor binds overlay callbacks, but the page fields stay null until Initialize runs, and
 * every other method uses them. The overlay asks for a switch with JSON naming a from page and a
 * to page; the handler hides the first page, shows the second and records it in _activePage so
 * ShowActive can reopen it. In server creative mode, Inventory and Catalogue act as two tabs of
 * one page, and inventoryActive chooses between them.
 */
using System;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Rendering;

namespace Dornenor.Client
{
	public sealed class InGameMenuController
	{
		/// <summary>
		/// Selects Inventory or Catalogue, but only while the server is in creative mode; the menu
		/// starts on Inventory.
		/// </summary>
		private bool inventoryActive = true;
		public CollectionsPageController CollectionsPage;
		public AchievementsPageController AchievementsPage;
		public CreativeCatalogueController Catalogue;
		public InventoryController Inventory;
		public RecipeBookController RecipeBook;

		/// <summary>
		/// Starts at Catalogue, but ShowActive moves to Inventory unless creative mode has
		/// inventoryActive false.
		/// </summary>
		private InGameMenuController.ActiveMenuPage _activePage
			= InGameMenuController.ActiveMenuPage.Catalogue;

		public InGameMenuController()
		{
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Bind("swapActiveGameMenu", SwapActiveGameMenu);
			renderer.Bind("playUISound", PlayUISound);
			renderer.Bind("moveMouseCursorAside", MoveMouseCursorAside);
		}

		public void Initialize()
		{
			this.Catalogue           = new CreativeCatalogueController();
			this.Inventory           = new InventoryController();
			this.CollectionsPage     = new CollectionsPageController();
			this.AchievementsPage    = new AchievementsPageController();
			this.RecipeBook          = new RecipeBookController();
		}

		private void PlayUISound(string args)
		{
			ClientContext.SoundManager.PlaySound(args);
		}

		private void MoveMouseCursorAside(string args)
		{
			ClientContext.InputSource.MoveCursorAside();
		}

		/// <summary>
		/// args is overlay JSON such as {"from":"Inventory","to":"Catalogue"}. An unknown to name
		/// throws only after the from page has already been hidden.
		/// </summary>
		private void SwapActiveGameMenu(string args)
		{
			var blob = BlobAllocator.Blob(true);

			blob.ReadJson(args);

			// True only for a direct Inventory and Catalogue switch in creative mode; those
			// switches pass 0 to Hide and Show instead of -1.
			bool creativeTabSwap = false;

			if (ClientContext.PlayerFacade.ServerCreativeMode()) {
				if (blob.GetString("from") == "Catalogue" && blob.GetString("to") == "Inventory") {
					inventoryActive = true;
					creativeTabSwap = true;
				} else if (blob.GetString("from") == "Inventory" && blob.GetString("to") == "Catalogue") {
					inventoryActive = false;
					creativeTabSwap = true;
				}
			}

			switch (blob.GetString("from")) {
				case "Inventory":
					if(creativeTabSwap) {
						Inventory.Hide(0);
					} else {
						Inventory.Hide(-1);
					}
					break;
				case "Catalogue":
					if(creativeTabSwap) {
						Catalogue.Hide(0);
					} else {
						Catalogue.Hide(-1);
					}
					break;
				case "Collections":
					CollectionsPage.Hide();
					break;
				case "Achievements":
					AchievementsPage.Hide();
					break;
				case "RecipeBook":
					// Passes false only when moving to CookBook or CraftBook, so switching between
					// recipe book modes does not fully hide the book.
					RecipeBook.Hide(blob.GetString("to") != "CookBook" && blob.GetString("to") != "CraftBook");
					break;
				default:
					throw new Exception("Invalid game menu option: " + args);
			}

			switch (blob.GetString("to")) {
				// The Inventory and Catalogue targets share the same logic and open whichever tab
				// inventoryActive selects, or Inventory outside creative mode. For example, in
				// creative mode, from Inventory to Catalogue sets inventoryActive false and runs
				// Catalogue.Show(0).
				case "Inventory": {
					if (!ClientContext.PlayerFacade.ServerCreativeMode() || inventoryActive) {
						_activePage = InGameMenuController.ActiveMenuPage.Inventory;
						if(creativeTabSwap) {
							Inventory.Show(0);
						} else {
							Inventory.Show(-1);
						}
					} else {
						_activePage = InGameMenuController.ActiveMenuPage.Catalogue;
						if(creativeTabSwap) {
							Catalogue.Show(0);
						} else {
							Catalogue.Show(-1);
						}
					}
					break;
				}
				case "Catalogue": {
					if (!ClientContext.PlayerFacade.ServerCreativeMode() || inventoryActive) {
						_activePage = InGameMenuController.ActiveMenuPage.Inventory;
						if(creativeTabSwap) {
							Inventory.Show(0);
						} else {
							Inventory.Show(-1);
						}
					} else {
						_activePage = InGameMenuController.ActiveMenuPage.Catalogue;
						if(creativeTabSwap) {
							Catalogue.Show(0);
						} else {
							Catalogue.Show(-1);
						}
					}
					break;
				}
				case "Collections":
					_activePage = InGameMenuController.ActiveMenuPage.Collections;
					CollectionsPage.Show();
					break;
				case "Achievements":
					_activePage = InGameMenuController.ActiveMenuPage.Achievements;
					AchievementsPage.Show();
					break;
				case "CookBook":
					_activePage = InGameMenuController.ActiveMenuPage.RecipeBook;
					// The second argument is true when the switch stays inside the recipe book.
					RecipeBook.Show(RecipeBookController.RecipeBookMode.Cooking, blob.GetString("from") == "RecipeBook");
					break;
				case "CraftBook":
					_activePage = InGameMenuController.ActiveMenuPage.RecipeBook;
					RecipeBook.Show(RecipeBookController.RecipeBookMode.Crafting, blob.GetString("from") == "RecipeBook");
					break;
				default:
					throw new Exception("Invalid game menu option: " + args);
			}
		}

		public void Refresh()
		{
			Catalogue.Refresh();
			Inventory.Refresh();
			CollectionsPage.Refresh();
			AchievementsPage.Refresh();
			RecipeBook.Refresh();
		}

		public void Update()
		{
			Catalogue.Update();
			Inventory.Update();
			CollectionsPage.Update();
			AchievementsPage.Update();
			RecipeBook.Update();
		}

		public void ShowInventory()
		{
			// From any page other than Inventory or Catalogue, this builds the same switch request
			// the overlay sends, using the enum name as the from page. ShowActive then shows the
			// page again and plays the sound.
			if (_activePage != ActiveMenuPage.Catalogue && _activePage != ActiveMenuPage.Inventory) {
				SwapActiveGameMenu("{ to: \"Inventory\", from: \"" + _activePage.ToString() + "\" }");
			}

			ShowActive();
		}

		public void ShowActive()
		{
			// Matches _activePage to the current creative tab choice before showing, so the
			// recorded page can change here.
			switch(_activePage) {
				case InGameMenuController.ActiveMenuPage.Inventory:
					if(!ClientContext.PlayerFacade.ServerCreativeMode() || inventoryActive) {
                        Inventory.Show(-1);
					} else {
						_activePage = InGameMenuController.ActiveMenuPage.Catalogue;
						Catalogue.Show(-1);
					}
					break;
				case InGameMenuController.ActiveMenuPage.Catalogue:
					if(ClientContext.PlayerFacade.ServerCreativeMode() && !inventoryActive) {
						Catalogue.Show(-1);
					} else {
						_activePage = InGameMenuController.ActiveMenuPage.Inventory;
						Inventory.Show(-1);
					}
					break;
				case InGameMenuController.ActiveMenuPage.Collections:
					CollectionsPage.Show();
					break;
				case InGameMenuController.ActiveMenuPage.Achievements:
					AchievementsPage.Show();
					break;
				case InGameMenuController.ActiveMenuPage.RecipeBook:
					RecipeBook.Show();
					break;
			}

			// Plays on every ShowActive, whichever page is shown.
			PlayUISound("dornenor.sounds.ui.Menu.open");
		}

		public void Hide()
		{
			// Uses the plain variants: -1 for the pair and true for the recipe book, the values a
			// non-tab switch would use.
			Catalogue.Hide(-1);
			Inventory.Hide(-1);
			CollectionsPage.Hide();
			AchievementsPage.Hide();
			RecipeBook.Hide(true);
		}

		public void Reset()
		{
			Catalogue.Reset();
			Inventory.Reset();
			CollectionsPage.Reset();
			AchievementsPage.Reset();
			RecipeBook.Reset();
		}

		public bool IsOpen()
		{
			// The menu counts as open, capturing input or pausing if any single page does.
			return Catalogue.IsOpen() || Inventory.IsOpen() || CollectionsPage.IsOpen() || AchievementsPage.IsOpen() || RecipeBook.IsOpen();
		}

		public bool CaptureInput()
		{
			return Catalogue.CaptureInput() || Inventory.CaptureInput() || CollectionsPage.CaptureInput() || AchievementsPage.CaptureInput() || RecipeBook.CaptureInput();
		}

		public bool PauseGame()
		{
			return Catalogue.PauseGame() || Inventory.PauseGame() || CollectionsPage.PauseGame() || AchievementsPage.PauseGame() || RecipeBook.PauseGame();
		}

		private enum ActiveMenuPage
		{
			Catalogue,
			Inventory,
			Collections,
			Achievements,
			RecipeBook,
			CraftingBook
		}
	}
}
