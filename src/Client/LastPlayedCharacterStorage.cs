/*
 * Saves the last played character to lastCharacter.json in the local content directory and reads
 * its design and outfit back. Both readers parse the whole file and copy one section into a fresh
 * blob. On any exception they log it and return false, so callers should go by the return value.
 * The writer builds the JSON in memory and replaces the file through AtomicFile.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Player;

namespace Dornenor.Client {

    public class LastPlayedCharacterStorage {
        public bool TryGetCharDesign(out Blob design) {
            design = null;
            var path = GameContext.ContentLoader.LocalContentDirectory + "lastCharacter.json";
            if (PathFacade.FileExists(path)) {
                using (var file = AtomicFile.ReadStream(path)) {
                    try {
                        var temp = BlobAllocator.Blob(true);
                        temp.LoadJsonStream(file);
                        design = BlobAllocator.Blob(true);
                        design.MergeFrom(temp.GetBlob("design"), false);
                        return true;
                    } catch (Exception e) {
                        Logger.LogException(e);
                    }
                }
            }
            return false;
        }
        
        public bool TryGetOutfit(out Blob outfit) {
            outfit = null;
            var path = GameContext.ContentLoader.LocalContentDirectory + "lastCharacter.json";
            if (PathFacade.FileExists(path)) {
                using (var file = AtomicFile.ReadStream(path)) {
                    try {
                        var temp = BlobAllocator.Blob(true);
                        temp.LoadJsonStream(file);
                        // The outfit section is optional, so a missing key returns false without
                        // logging anything.
                        if (temp.Contains("outfit")) {
                            outfit = BlobAllocator.Blob(true);
                            outfit.MergeFrom(temp.GetBlob("outfit"), false);
                            return true;
                        }
                    } catch (Exception e) {
                        Logger.LogException(e);
                    }
                }
            }
            
            return false;
        }

        public void UpdateCharDesign(CharacterDesign charDesign, CharacterOutfit outfit) {
            // An uninitialized design is never written, so a previously saved character stays in
            // place.
            if (charDesign.IsUninitialized()) return;
            var blob = BlobAllocator.Blob(true);
            charDesign.Store(blob.FetchBlob("design"));
            // Only starter outfits are saved; otherwise the file holds the design alone and
            // TryGetOutfit returns false.
            if (GameContext.CharacterDesignDatabase.IsStarterOutfit(outfit)) outfit.StoreFull(blob.FetchBlob("outfit"));
            using (var writeStream = new MemoryStream()) {
                blob.SaveJsonStream(writeStream);
                // Rewinds after saving, because the stream position sits at the end of the written
                // JSON.
                writeStream.Seek(0, SeekOrigin.Begin);
                AtomicFile.WriteStream(GameContext.ContentLoader.LocalContentDirectory + "lastCharacter.json", writeStream);
            }
            Blob.Deallocate(ref blob);
        }
    }
}
