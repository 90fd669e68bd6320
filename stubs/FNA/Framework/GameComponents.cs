// Stand-in for FNA's Microsoft.Xna.Framework game component and service types: IGameComponent,
// IUpdateable, IDrawable, GameComponentCollection and GameServiceContainer, as Game uses them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework {
    public interface IGameComponent {
        void Initialize();
    }

    public interface IUpdateable {
        bool Enabled { get; }
        int UpdateOrder { get; }
        void Update(GameTime gameTime);
    }

    public interface IDrawable {
        bool Visible { get; }
        int DrawOrder { get; }
        void Draw(GameTime gameTime);
    }

    public sealed class GameComponentCollection : Collection<IGameComponent> {
        internal IGameComponent[] ToArray() {
            IGameComponent[] result = new IGameComponent[Count];
            CopyTo(result, 0);
            return result;
        }
    }

    public class GameServiceContainer : IServiceProvider {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type type, object provider) {
            if (type == null) {
                throw new ArgumentNullException("type");
            }
            if (provider == null) {
                throw new ArgumentNullException("provider");
            }
            if (!type.IsInstanceOfType(provider)) {
                throw new ArgumentException("The provider does not match the specified service type!");
            }
            services.Add(type, provider);
        }

        public object GetService(Type type) {
            object provider;
            services.TryGetValue(type, out provider);
            return provider;
        }

        public void RemoveService(Type type) {
            services.Remove(type);
        }
    }
}
