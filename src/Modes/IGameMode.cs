/*
 * Disposable top-level game mode that initializes, loads content, updates with XNA GameTime and
 * draws with a matrix. PollMode returns a mode and ReadyToChangeMode tells whether a switch can
 * happen.
 */
using System;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Modes {
	public interface IGameMode : IDisposable {
		void Initialize();
		void LoadContent(DeviceContext context);
		void Update(GameTime gameTime);
		void Draw(ref Matrix4F matrix, DeviceContext context);
		IGameMode PollMode(DeviceContext context);
		bool ExitRequested();
		bool ReadyToChangeMode(DeviceContext context);
	}
}
