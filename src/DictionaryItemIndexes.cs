/*
 * Keeps a static map from string keys to integer indexes.
 */
using System.Collections.Generic;

internal class DictionaryItemIndexes
{
	// Dictionary item indexes 
	internal static Dictionary<string, int> Indexes = new Dictionary<string, int>();
       
}
