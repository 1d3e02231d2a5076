/*
 * Checks three helper areas: text encryption, XML saving to the application's isolated storage,
 * and loading back from that storage. The crypto tests pair Security.Encrypt with Security.Decrypt
 * on one fixed string. The storage tests each run inside WithStorageFile, which gives them a fresh
 * file name and deletes the file whatever the outcome. That way Save, LoadFromStorage,
 * LoadIfExistsFromStorage and LoadOrExtract never meet a file left behind by another test.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    public class HelpersTests
    {
        /// <summary>
        /// The non-ASCII letter makes the round trip cover text beyond plain ASCII.
        /// </summary>
        private const string Text = "Hero Ädrian, level 12";

        [Fact]
        public void EncryptedTextDecryptsWithTheSamePasswordAndSalt()
        {
            var encrypted = Security.Encrypt(Text, "password", "salt-value");

            Assert.NotEqual(Text, encrypted);
            // A second call with the same password and salt must give the same ciphertext.
            Assert.Equal(encrypted, Security.Encrypt(Text, "password", "salt-value"));
            Assert.Equal(Text, Security.Decrypt(encrypted, "password", "salt-value"));
        }

        [Fact]
        public void DecryptWithAWrongPasswordDoesNotGiveTheText()
        {
            var encrypted = Security.Encrypt(Text, "password", "salt-value");

            string decrypted = null;
            // A wrong password may throw CryptographicException or decrypt to other text, and both
            // outcomes pass. A throw leaves decrypted null, which also differs from Text.
            try
            {
                decrypted = Security.Decrypt(encrypted, "passw0rd", "salt-value");
            }
            catch (CryptographicException)
            {
            }

            Assert.NotEqual(Text, decrypted);
        }

        // Each test uses its own file in the user's isolated store and removes it afterwards.
        private static void WithStorageFile(Action<string> test)
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets a name of its
            // own.
            var name = "tests-" + Guid.NewGuid().ToString("N") + ".xml";
            try
            {
                test(name);
            }
            finally
            {
                var storage = IsolatedStorageFile.GetUserStoreForApplication();
                if (storage.FileExists(name)) storage.DeleteFile(name);
            }
        }

        private static List<InventoryItem> Items(params string[] names)
        {
            // Every item carries one slot with a Color tint, so a load must also bring back a
            // Color value, not only strings and numbers.
            return names.Select(n => new InventoryItem { Name = n, Price = 12.5f, Slots = new[] { new Slot { Key = "fire", Value = 3, EffectTint = Color.Orange } } }).ToList();
        }

        [Fact]
        public void SavedObjectLoadsBackFromStorage()
        {
            WithStorageFile(name =>
            {
                Serialization.Save(name, Items("Sword", "Shield"));

                var loaded = Serialization.LoadFromStorage<List<InventoryItem>>(name);

                Assert.Equal(new[] { "Sword", "Shield" }, loaded.Select(i => i.Name));
                Assert.Equal(12.5f, loaded[1].Price);
                Assert.Equal(3f, loaded[1].Slots[0].Value);
                Assert.Equal(Color.Orange, loaded[1].Slots[0].EffectTint);
            });
        }

        [Fact]
        public void SaveReplacesALongerEarlierFile()
        {
            WithStorageFile(name =>
            {
                // Three items are saved, then one, so the second file is shorter. Any bytes kept
                // from the first save would spoil the XML that is read back.
                Serialization.Save(name, Items("Sword", "Shield", "Helmet"));
                Serialization.Save(name, Items("Ring"));

                Assert.Equal(new[] { "Ring" }, Serialization.LoadFromStorage<List<InventoryItem>>(name).Select(i => i.Name));
            });
        }

        [Fact]
        public void StorageCopyWinsAndAMissingOneGivesANewObject()
        {
            WithStorageFile(name =>
            {
                Assert.Empty(Serialization.LoadIfExistsFromStorage<List<InventoryItem>>(name));

                Serialization.Save(name, Items("Ring"));

                Assert.Equal("Ring", Serialization.LoadIfExistsFromStorage<List<InventoryItem>>(name)[0].Name);
                // The content path names no file, so the Ring can only come from the stored copy.
                Assert.Equal("Ring", Serialization.LoadOrExtract<List<InventoryItem>>("Content\\no-such-file.xml", name)[0].Name);
            });
        }
    }
}
