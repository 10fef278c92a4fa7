using UnityEngine;
using System;
using System.Collections.Generic;

/**
 * Randomizer utilities.
 * 
 * Don't forget that you can use a System.Random object and its .nextDouble member, which get values 
 * between 0 and 1.0.
 */
public class CRandomizer
{

	#region CLASS VARS & PROPS
	/// <summary>
	/// One generator is shared by every method. System.Random is not thread-safe, so calls should
	/// stay on one thread.
	/// </summary>
	static private System.Random	ms_Random	= new System.Random();							///< randomizer for generating values between specified ranges
	#endregion


	#region STATIC METHODS
	/**
	 * Rolls a die.
	 * 
	 * @method	nRollD
	 * 
	 * @param	int	t_nDie				die size to roll (E.G. D8 = 8).
	 * 
	 * @return	the roll result
	 */
	public static int nRollD( int t_nDie )
	{
		// Next excludes its upper bound, hence t_nDie + 1 for a result of 1 to t_nDie. A size of 0
		// returns 1, and a negative size throws ArgumentOutOfRangeException.
		return ms_Random.Next( 1, t_nDie + 1 );
	}


	/**
	 * Generates a roll from a string.
	 * 
	 * @method	nRollFromString
	 * 
	 * @param	string	p_strRoll				string declaring how many dice are rolled and of what size (in the form of a classic D&D notation such as:
	 * 											"3d20+5"
	 * 											"5d10"
	 * 											"2d12+1d4+10"
	 * 											"123"
	 * 											"d166"
	 * 											or, yes, even:
	 * 											"d-12-2d1-3")
	 * 
	 * @return	int		resulting die roll or static value.
	 */
	public static int nRollFromString( string p_strRoll )
	{
		// split on + for static and dice combinations
		int nResult				= 0;
		// '+' is split before '*', so '*' binds tighter: "2d6*3+1" is (2d6 × 3) + 1. '-' is not an
		// operator.
		string[] aStrCombination= p_strRoll.Split( new char[] { '+' } );
		if( aStrCombination.Length > 1 )
		{
			foreach( string strCombination in aStrCombination )
			{
				nResult			+= nRollFromString( strCombination );
			}
		}
		else
		{
			// split on * for multipliers
			string[] aStrMultiplier	= aStrCombination[ 0 ].Split( new char[] { '*' } );
			if( aStrMultiplier.Length > 1 )
			{
				// Starts at 1 so the product is neutral; each factor is rolled on its own.
				nResult			= 1;
				foreach( string strMultiplier in aStrMultiplier )
				{
					nResult	   *= nRollFromString( strMultiplier );
				}
			}
			else
			{
				// determine rolls and die size
				string[] aStrDice	= aStrMultiplier[ 0 ].Split( new char[] { 'd' } );
				// An empty or unparsable count, as in "d166", becomes 0 and is rolled once below.
				// With no 'd', the parsed number is the result: "123" returns 123.
				if( !int.TryParse( aStrDice[ 0 ].Trim(), out nResult ) )
				{
					nResult		= 0;
				}

				int nDieSize;
				for( int i = 1; i < aStrDice.Length; ++i )
				{
					if( !int.TryParse( aStrDice[ i ].Trim(), out nDieSize ) )
					{
						// currently default to D6 if parsing has issue
						nDieSize= 6;
					}
				
					int nRollResult = 0;
					// Each further 'd' rolls again, using the previous total as the count: "2d6d4"
					// rolls 2d6, then that many d4. Example: "3d20" rolls three d20 for 3 to 60.
					for( int j = 0; j < (nResult == 0 ? 1 : nResult); ++j )
					{
						nRollResult	+= ms_Random.Next( 1, nDieSize + 1 );
					}
				
					nResult		= nRollResult;
				}
			}
		}

		return nResult;
	}


	/**
	 * Rolls a D2
	 * 
	 * @property	nRollD2
	 * 
	 * @return	result of rolling a D2.
	 */
	public static int nRollD2
	{
		get
		{
			// Next excludes its upper bound, so each die property returns 1 through its size.
			return ms_Random.Next( 1, 3 );
		}
	}

	/**
	 * Rolls a D3
	 * 
	 * @property	nRollD3
	 * 
	 * @return	result of rolling a D3.
	 */
	public static int nRollD3
	{
		get
		{
			return ms_Random.Next( 1, 4 );
		}
	}


	/**
	 * Rolls a D4
	 * 
	 * @property	nRollD4
	 * 
	 * @return	result of rolling a D4.
	 */
	public static int nRollD4
	{
		get
		{
			return ms_Random.Next( 1, 5 );
		}
	}


	/**
	 * Rolls a D6
	 * 
	 * @property	nRollD6
	 * 
	 * @return	result of rolling a D6.
	 */
	public static int nRollD6
	{
        get
        {
            return ms_Random.Next(1, 7);
        }
	}


	/**
	 * Rolls a D8
	 * 
	 * @property	nRollD8
	 * 
	 * @return	result of rolling a D8.
	 */
	public static int nRollD8
	{
		get 
		{
			return ms_Random.Next( 1, 9 );
		}
	}


	/**
	 * Rolls a D10
	 * 
	 * @property	nRollD10
	 * 
	 * @return	result of rolling a D10.
	 */
	public static int nRollD10
	{
		get 
		{
			return ms_Random.Next( 1, 11 );
		}
	}


	/**
	 * Rolls a D12
	 * 
	 * @property	nRollD12
	 * 
	 * @return	result of rolling a D12.
	 */
	public static int nRollD12
	{
		get 
		{
			return ms_Random.Next( 1, 13 );
		}
	}


	/**
	 * Rolls a D20
	 * 
	 * @property	nRollD20
	 * 
	 * @return	result of rolling a D20.
	 */
	public static int nRollD20
	{
		get 
		{
			return ms_Random.Next( 1, 21 );
		}
	}


	/**
	 * Rolls a D100
	 * 
	 * @property	nRollD100
	 * 
	 * @return	result of rolling a D100.
	 */
	public static int nRollD100
	{
		get 
		{
			return ms_Random.Next( 1, 101 );
		}
	}


	/**
	 * Rolls a coin - just a simple 50/50.
	 * 
	 * @property	fRandom
	 * 
	 * @return	true if you rolled a 1.
	 */
	public static bool fRandom
	{
		get 
		{
			return nRollD2 == 1;	// flip a binary coin
		}
	}


	/**
	 * Get a random number between two ints, inclusive.
	 * 
	 * @method	nRandomInRange
	 * 
	 * @param	p_nMin			1-100
	 * @param	p_nMax			1-100
	 * 
	 * @return	random number in the range (inclusive).
	 */
	public static int nRandomInRange( int p_nMin, int p_nMax )
	{
        // The order of the bounds does not matter. A p_nMax of int.MaxValue overflows the + 1, and
        // Next throws.
        if (p_nMin > p_nMax)
        {
            int nTemp = p_nMin;
            p_nMin = p_nMax;
            p_nMax = nTemp;
        }

        return ms_Random.Next(p_nMin, p_nMax + 1);

    }

	/**
	 * Get a random number between two unsigned ints, inclusive.
	 * 
	 * @method	unRandomInRange
	 * 
	 * @param	p_nMin			1-100
	 * @param	p_nMax			1-100
	 * 
	 * @return	random number in the range (inclusive).
	 */
	public static uint unRandomInRange( uint p_unMin, uint p_unMax )
	{
		if( p_unMin > p_unMax )
		{
			uint unTemp	= p_unMin;
			p_unMin		= p_unMax;
			p_unMax		= unTemp;
		}

		// Both bounds must fit in int; the cast to int is unchecked.
		return (uint)Mathf.Abs( ms_Random.Next( (int)p_unMin, (int)p_unMax + 1) );
	}

	
	/**
	 * Get a random number between two floats.
	 * 
	 * @method	rRandomInRange
	 * 
	 * @param	p_rMin			1-100
	 * @param	p_rMax			1-100
	 * 
	 * @return	random number in the range (inclusive).
	 */
	public static float rRandomInRange( float p_rMin, float p_rMax )
	{
		if( p_rMin > p_rMax )
		{
			float rTemp	= p_rMin;
			p_rMin		= p_rMax;
			p_rMax		= rTemp;
		}

        // NextDouble lies in [0, 1), so p_rMax is never returned unless both bounds are equal.
        return ( float )( ms_Random.NextDouble() * ( p_rMax - p_rMin ) + p_rMin );
	}


	/**
	 * Get a random number between two doubles.
	 * 
	 * @method	dRandomInRange
	 * 
	 * @param	p_rMin			1-100
	 * @param	p_rMax			1-100
	 * 
	 * @return	random number in the range (inclusive).
	 */
	public static double dRandomInRange( double p_dMin, double p_dMax )
	{
		if( p_dMin > p_dMax )
		{
			double dTemp	= p_dMin;
			p_dMin			= p_dMax;
			p_dMax			= dTemp;
		}
		
		return ms_Random.NextDouble() * (p_dMax - p_dMin) + p_dMin;
	}
	
	/**
	 * Returns a random element from an array.
	 * 
	 * @method	GetRandom
	 * 
	 * @param	p_aT			collection to select from.
	 * 
	 * @return	random element from the set.
	 */
	public static T GetRandom<T>( T[] p_aT ) where T : class
	{
		// An empty array throws: the range 0 to -1 is swapped to -1 to 0, and both indexes are out
		// of bounds. The same holds for the List overload.
		return p_aT[ nRandomInRange( 0, p_aT.Length - 1 ) ];
	}


	/**
	 * Returns a random element from a List.
	 * 
	 * @method	GetRandom
	 * 
	 * @param	p_lstT			collection to select from.
	 * 
	 * @return	random element from the set.
	 */
	public static T GetRandom<T>( List<T> p_lstT ) where T : class
	{
		return p_lstT[ nRandomInRange( 0, p_lstT.Count - 1 ) ];
	}


	/**
	 * Returns a random element's key from a Dictionary.
	 * 
	 * @method	GetRandomKey
	 * 
	 * @param	p_dictTU			collection to select from.
	 * 
	 * @return	random key from the set.
	 */
	public static T GetRandomKey<T, U>( Dictionary<T, U> p_dictTU ) where T : class where U : class
	{
		// Copies every key on each call, so cost grows with dictionary size; an empty dictionary
		// throws in GetRandom.
		List<T> lstT= new List<T>( p_dictTU.Keys );
		return GetRandom<T>( lstT );
	}


	/**
	 * Returns a random element's value from a Dictionary.
	 * 
	 * @method	GetRandomValue
	 * 
	 * @param	p_dictTU			collection to select from.
	 * 
	 * @return	random value from the set.
	 */
	public static U GetRandomValue<T, U>( Dictionary<T, U> p_dictTU ) where T : class where U : class
	{
		List<U> lstU= new List<U>( p_dictTU.Values );
		return GetRandom<U>( lstU );
	}


	/**
	 * Returns a random element's key, value pair from a Dictionary.
	 * 
	 * @method	GetRandomPair
	 * 
	 * @param	p_dictTU			collection to select from.
	 * 
	 * @return	random key, value pair from the set.
	 */
	public static KeyValuePair<T, U> GetRandomPair<T, U>( Dictionary<T, U> p_dictTU ) where T : class where U : class
	{
		List<T> lstT= new List<T>( p_dictTU.Keys );
		T tKey		= GetRandom<T>( lstT );
		U uValue	= p_dictTU[tKey];
		return new KeyValuePair<T, U>( tKey, uValue );
	}
	
	
	/**
	 * Get a random string of lowercase letters with a random length.
	 * 
	 * @method	strGetRandom
	 * 
	 * @param	int		minLength	minimum length of the string.
	 * @param	int		maxLength	maximum length of the string.
	 * 
	 * @return	string		the random string.
	 */
    public static string strGetRandom(int minLength = 0, int maxLength = 100)
	{
		string str	= string.Empty;
		int nLength	= nRandomInRange( minLength, maxLength );
		for(int i	= 0; i < nLength; ++i )
		{
			// 'a' and 'z' convert to int, so every character is a lowercase ASCII letter, both
			// ends included.
			str	   += ( char )nRandomInRange( 'a', 'z' );
		}

		return str;
	}


	#endregion


	#region HELPER METHODS
	/**
	 * Tests the distribution of die rolls.
	 * 
	 * @method	fRunRandomTest
	 * 
	 * @param	p_anDieSizes		array of valid die sizes.
	 * @param	p_nTestCount		number of tests to perform per die size.
	 * @param 	p_rThreshold		average that can be off by in either direction.
	 * 
	 * @return	bool				true if test was success, false otherwise.
	 */
	public bool fRunRandomTest( int[] p_anDieSizes, int p_nTestCount, float p_rThreshold = 0.5f )
	{
		bool fTestSuccess	= true;
		for( int i = 0; i < p_anDieSizes.Length; ++i )
		{
			int nDieSize	= p_anDieSizes[i];
			// Rolling size × count times gives each face an expected p_nTestCount hits. The
			// expected mean is (n + 1) / 2, e.g. 3.5 for a D6.
			int nTotalRolls	= nDieSize * p_nTestCount;
		
			int[] anRollResults
							= new int[nDieSize];
			for( int j = 0; j < nTotalRolls; ++j )
			{
				int nRoll	= nRollD( nDieSize );
				anRollResults[ nRoll - 1 ]++;
			}
		
			// sum up the results by adding up how many times each number was rolled
			// e.g. ( 1x2 ) + ( 5x4 ) + ( 3x5 ) + ( 2x6 )
			uint unSumOfRolls= 0;
			System.Text.StringBuilder sb
							= new System.Text.StringBuilder();
			sb.Append( "--- DIE ROLLER TEST " + ( i + 1 ) + ": (D" + nDieSize + ")" );
			sb.Append( "\n\t Test Count: " + nTotalRolls );
		
			string strRollResults
							= string.Empty;
			for( int j = 0; j < anRollResults.Length; ++j )
			{
				unSumOfRolls+= ( uint )( anRollResults[j] * ( j + 1 ) );
				strRollResults
							+= "\n\t\t" + ( j + 1 ) + ": " + anRollResults[j];
			}
		
			float rAverage	= ( float )unSumOfRolls / nTotalRolls;
			float rTheoryAverage
							= ( nDieSize + 1f ) / 2f;
	
			sb.Append( "\n\tAverage Roll: " + rAverage );
			sb.Append( "\n\tTarget Average: " + rTheoryAverage );
			sb.Append( "\n\tRoll Results: " + strRollResults );
		
			// The test passes only if every die's mean is strictly within the threshold of the
			// expected mean; an empty array passes.
			if( Mathf.Abs( rAverage - rTheoryAverage ) < p_rThreshold )
			{
				Debug.Log( sb.ToString() );
			}
			else
			{
				Debug.LogWarning( sb.ToString() );
				fTestSuccess= false;
			}
		}

		return fTestSuccess;
	}
	#endregion
}
