using System;

namespace FelicaTest
{
	//---------------------------------------------------------------
	// 登録されたカード1枚分の項目情報
	//---------------------------------------------------------------
	public class Item
	{
		public long id;
		public String name;
		public String programStart;
		public String[] optionsStart;
		public String programEnd;
		public String[] optionsEnd;
		/// <summary>
		/// Joins and splits the options of one program; an empty text gives one empty option.
		/// </summary>
		public Char separator;

		public Item(long id, String name, String programStart, String optionsStart, String programEnd, String optionsEnd, Char separator)
		{
			this.id = id;
			this.name = name;
			this.programStart = programStart;
			this.optionsStart = optionsStart.Split(separator);
			this.programEnd = programEnd;
			this.optionsEnd = optionsEnd.Split(separator);
			this.separator = separator;
		}
	}
}
