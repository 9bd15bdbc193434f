/*
 * Checks that choice parameters can be set from their display strings. A multi-choice keeps the
 * order in which the names are given, and a single choice with sub-parameters switches to the
 * sub-parameter set of the new selection.
 */
using BaseLibS.Param;
using Xunit;

namespace Tests.BaseLibSUtil {
	public class ParametersTests {
		[Fact]
		public void MultiChoiceStringValueSelectsByName() {
			MultiChoiceParam mods = new MultiChoiceParam("Variable modifications") {
				Values = new[] {"Acetyl (Protein N-term)", "Oxidation (M)", "Phospho (STY)"}
			};
			mods.StringValue = "Phospho (STY);Acetyl (Protein N-term)";
			// The names map to their positions in Values, in the order given: Phospho is at index
			// 2 and Acetyl at index 0.
			Assert.Equal(new[] {2, 0}, mods.Value);
			Assert.Equal("Phospho (STY);Acetyl (Protein N-term)", mods.StringValue);
			Assert.True(mods.IsModified);
		}

		[Fact]
		public void SubParametersFollowTheChoice() {
			Parameters p = new Parameters();
			p.AddParameterGroup(new Parameter[] {
				new SingleChoiceWithSubParams("Digestion mode") {
					Values = new[] {"Specific", "Unspecific"},
					SubParams = new[] {new Parameters(new IntParam("Max. missed cleavages", 2)), new Parameters()}
				}
			}, "Digestion", false);
			ParameterWithSubParams<int> mode = p.GetParamWithSubParams<int>("Digestion mode");
			// The default selection 0 (Specific) exposes its own sub-parameter with the value 2.
			Assert.Equal(2, mode.GetSubParameters().GetParam<int>("Max. missed cleavages").Value);
			mode.StringValue = "Unspecific";
			// Unspecific is index 1, and its sub-parameter set is empty.
			Assert.Equal(1, mode.Value);
			Assert.False(mode.GetSubParameters().HasParam("Max. missed cleavages"));
			Assert.Equal(new[] {"Digestion"}, p.GetAllGroupHeadings());
		}
	}
}
