/*
 * Value type of ten integers filled in order from a parameter array.
 */
namespace telbetia
{
	struct FieldElement 
	{

		internal int Value1;

		internal int Value2;

		internal int Value3;

		internal int Value4;

		internal int Value5;

		internal int Value6;

		internal int Value7;

		internal int Value8;

		internal int Value9;

		internal int Value10;

		/// <summary>
		/// Copies the first ten entries in order and ignores extras; fewer than ten throws
		/// IndexOutOfRangeException.
		/// </summary>
		internal FieldElement(params int[] values)
		{
			this.Value1 = values[0];
			this.Value2 = values[1];
			this.Value3 = values[2];
			this.Value4 = values[3];
			this.Value5 = values[4];
			this.Value6 = values[5];
			this.Value7 = values[6];
			this.Value8 = values[7];
			this.Value9 = values[8];
			this.Value10 = values[9];
		}
	}
}
