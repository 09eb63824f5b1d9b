namespace Telterex.ModBuddy.SteamWorkshop.Tests
{
    using Xunit;

    public class TagsTests
    {
        /// <summary>
        /// Two tags selected for one mod combine into a value that holds both and no other tag.
        /// </summary>
        [Fact]
        public void Tags_CombineWithoutCollidingWithOtherTags()
        {
            Tags selected = Tags.Art | Tags.BraveNewWorld;

            Assert.True(selected.HasFlag(Tags.Art));
            Assert.True(selected.HasFlag(Tags.BraveNewWorld));
            Assert.False(selected.HasFlag(Tags.Buildings));
            Assert.False(selected.HasFlag(Tags.Archeology));
            Assert.Equal("Art, BraveNewWorld", selected.ToString());
        }
    }
}
