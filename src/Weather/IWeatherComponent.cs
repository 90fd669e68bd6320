/*
 * Disposable weather component that can be reset and updates with a timestep and the avatar
 * controller.
 */
using System;
using System.Reflection;
using Plukit.Base;
using Dornenor.Client;

namespace Dornenor.Weather {
	[Obfuscation(Exclude = true)]
	public interface IWeatherComponent : IDisposable {
		void Reset();
		void Update(Timestep step, AvatarController avatarController);
	}
}
