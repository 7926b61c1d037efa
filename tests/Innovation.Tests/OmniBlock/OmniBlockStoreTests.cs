/*
 * Tests the block store's string rules: parsing of member strings, Base64url text, sidecar file
 * names, and how block fields kept in a part's member overrides are sanitised on write and clamped
 * on read. The tests that touch parts or files boot a session on a fresh data folder first, since
 * the sidecar folder and the part overrides belong to that session.
 */
using System.Collections.Generic;
using System.IO;
using Innovation.OmniBlock;
using Xunit;
using static Innovation.Tests.OmniBlock.OmniWorld;
using Block = Innovation.OmniBlock.OmniBlock;

namespace Innovation.Tests.OmniBlock
{
    public class OmniBlockStoreTests
    {
        [Fact]
        public void Member_strings_skip_bad_entries_and_the_last_key_wins()
        {
            // Entries with an empty key or no '=' are dropped, a value keeps any later '=', and
            // the second "a" overwrites the first one.
            Dictionary<string, string> map = OmniBlockStore.ParseMembersString("a=1;;=x;noeq;b=2=3;a=4");

            Assert.Equal(new Dictionary<string, string> { ["a"] = "4", ["b"] = "2=3" }, map);
        }

        [Fact]
        public void Base64url_has_no_padding_or_slashes_and_bad_input_decodes_empty()
        {
            string encoded = OmniBlockStore.EncodeBase64Url("??>>命令");

            // '-' stands where standard Base64 would have '+', and there is no '=' padding; the
            // round trip must give back the non-ASCII text as well.
            Assert.Equal("Pz8-PuWRveS7pA", encoded);
            Assert.Equal("??>>命令", OmniBlockStore.DecodeBase64Url(encoded));
            // Five characters is no valid Base64 length, so decoding fails and gives an empty
            // string, as null input does.
            Assert.Equal("", OmniBlockStore.DecodeBase64Url("abcde"));
            Assert.Equal("", OmniBlockStore.DecodeBase64Url(null));
        }

        [Fact]
        public void Sidecar_names_stay_in_the_folder()
        {
            string data = Boot();
            string dir = Path.Combine(data, "OmniBlocks");

            // Dots and slashes are dropped, a name left empty falls back to "block", and long
            // names are cut to 32 characters.
            Assert.Equal(Path.Combine(dir, "etcpasswd.py"), OmniBlockStore.SidecarPath("../../etc/passwd"));
            Assert.Equal(Path.Combine(dir, "block.py"), OmniBlockStore.SidecarPath("../"));
            Assert.Equal(Path.Combine(dir, new string('a', 32) + ".py"), OmniBlockStore.SidecarPath(new string('a', 40)));
        }

        [Fact]
        public void Stored_values_are_sanitised_and_triggers_and_permissions_clamped()
        {
            Boot();
            BasePart part = PlaceBlockPart(0, 0);
            Block block = NewBlock("x = 1");
            // ';' and '=' delimit the member string, so stored values get '_' and '-' in their
            // place; the newline also becomes '_', and the 66-character name is cut to 48.
            block.Id = "id;1=2";
            block.Name = "a;b=c\n" + new string('n', 60);
            OmniBlockStore.WriteToPart(block, part);
            Dictionary<string, string> keys = PartPhysicsOverride.Find(part).MemberOverrides;
            Assert.Equal("id_1-2", keys[OmniBlockStore.KeyId]);
            Assert.Equal(48, keys[OmniBlockStore.KeyName].Length);
            Assert.StartsWith("a_b-c_n", keys[OmniBlockStore.KeyName]);

            // These edits go into the live override map that ReadFromPart reads: trigger 9 reads
            // as Manual, permission -4 as Read, interval 0 as 1.
            keys[OmniBlockStore.KeyTrig] = "9";
            keys[OmniBlockStore.KeyPerm] = "-4";
            keys[OmniBlockStore.KeyEveryN] = "0";
            Block read = OmniBlockStore.ReadFromPart(part);
            Assert.Equal((OmniTrigger.Manual, OmniPermission.Read, 1), (read.Trigger, read.Permission, read.EveryN));
            keys.Remove(OmniBlockStore.KeyTrig);
            keys.Remove(OmniBlockStore.KeyPerm);
            keys[OmniBlockStore.KeyEveryN] = "x";
            read = OmniBlockStore.ReadFromPart(part);
            Assert.Equal((OmniTrigger.EveryFixed, OmniPermission.Control, 5), (read.Trigger, read.Permission, read.EveryN));
            keys.Remove(OmniBlockStore.KeyId);
            Assert.Null(OmniBlockStore.ReadFromPart(part));

            // The entry without an Id is skipped; the other gets the default name, and its
            // permission of 7 comes down to World.
            File.WriteAllText(Path.Combine(OmniBlockStore.SidecarDir(), "blocks.json"),
                "{\"Blocks\":[{\"Id\":\"b1\",\"Trigger\":9,\"EveryN\":0,\"Permission\":7,\"Enabled\":true},{\"Name\":\"no id\"}]}");
            Block loaded = Assert.Single(OmniBlockStore.LoadStandalone());
            Assert.Equal(("命令方块", OmniTrigger.Manual, 1, OmniPermission.World), (loaded.Name, loaded.Trigger, loaded.EveryN, loaded.Permission));
        }
    }
}
