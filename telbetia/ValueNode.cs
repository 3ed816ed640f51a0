namespace telbetia
{
	/// <summary>
	/// Leaf holding a single value; equality requires the same T and uses T.Equals, so a null
	/// stored value throws on compare or print.
	/// </summary>
	sealed class ValueNode<T> : PlistNode
	{
		T payload;

		public ValueNode(T value)
		{
			this.SetValue(value);
		}

		public T GetValue()
		{
			return payload;
		}

		public void SetValue(T value)
		{
			payload = value;
		}

		public override string ToString()
		{
			return this.GetValue().ToString();
		}

		public override bool Equals(PlistNode other)
		{
			ValueNode<T> o = (other as ValueNode<T>);

			// Check for match
			if (o == null || !o.GetValue().Equals(this.GetValue()))
				return false;
			return true;
		}
	}
}
