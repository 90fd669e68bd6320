// Stand-in for FNA's Microsoft.Xna.Framework game component and service types: IGameComponent,
// IUpdateable, IDrawable and GameComponentCollection, as Game uses them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework {
    public interface IGameComponent {
        void Initialize();
    }

    public interface IUpdateable {
        bool Enabled { get; }
        void Update(GameTime gameTime);
    }

    public interface IDrawable {
        bool Visible { get; }
        void Draw(GameTime gameTime);
    }

    public sealed class GameComponentCollection : Collection<IGameComponent> {
        internal IGameComponent[] ToArray() {
            IGameComponent[] result = new IGameComponent[Count];
            CopyTo(result, 0);
            return result;
        }
    }
}
