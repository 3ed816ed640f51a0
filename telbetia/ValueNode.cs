namespace telbetia
{
	/// <summary>
	/// Leaf holding a single value; equality requires the same T0 and uses T0.Equals, so a null
	/// stored value throws on compare or print.
	/// </summary>
	sealed class ValueNode<T0> : OpackNode
	{
		T0 payload;

		public ValueNode(T0 value)
		{
			this.SetValue(value);
		}

		public T0 GetValue()
		{
			return payload;
		}

		public void SetValue(T0 value)
		{
			payload = value;
		}

		public override string ToString()
		{
			return this.GetValue().ToString();
		}

		public override bool Equals(OpackNode other)
		{
			ValueNode<T0> o = (other as ValueNode<T0>);

			// Check for match
			if (o == null || !o.GetValue().Equals(this.GetValue()))
				return false;
			return true;
		}
	}
}
