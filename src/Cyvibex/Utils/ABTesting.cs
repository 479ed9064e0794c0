/*
 * Assigns the current user to a group in each A/B experiment and builds two summary strings from
 * the result. SetABtestingExperiments starts a coroutine on mainScript that waits for both a
 * session key and the Features.tABexperiment table. SetABExperiments then reduces the key to a sum
 * of hex digit values and parses each experiment's group spec. It picks the group whose bucket
 * range holds the sum modulo the bucket total. TrySetNavModeFromExp separately polls the shared
 * isNaviModeChanged flag for a limited number of frames and clears it.
 */
using System.Collections;
using UnityEngine;

using System;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.Models;

namespace Cyvibex.Utils {
    public class ABTesting : CyvibexController {
        public struct ABexperiment { // from algorithm
            public int id;
            public string name;
            public ExpGroup[] groups; // from algorithm
            public int userBucketNum; // from algorithm
            public int bucketsTotal; // from algorithm
            public string exposure; // from algorithm
        }

        /// <summary>
        /// Groups take consecutive bucket ranges in list order, each bucketsCount wide.
        /// </summary>
        public struct ExpGroup { // from algorithm
            public int id;
            public string name;
            public int bucketsCount; // from server
        }

        /// <summary>
        /// Rebuilt by SetABExperiments in the enumeration order of Features.tABexperiment.
        /// </summary>
        public static ABexperiment[] expirements; // all Exp and its for user 
        /// <summary>
        /// Set outside this class; TrySetNavModeFromExpIe only waits for it and resets it.
        /// </summary>
        public static bool isNaviModeChanged = false;
        /// <summary>
        /// Comma-separated "bucket/total" entries, one per distinct total among experiments whose
        /// group is not "free".
        /// </summary>
        public static string abExpBucket = String.Empty;
        public static string abExpExposure = String.Empty;
        public static string abExpNewNav = String.Empty;
        /// <summary>
        /// Non-null while the coroutine runs, so repeat start calls are ignored until it clears the
        /// handle.
        /// </summary>
        private static Coroutine SetABtestingExperimentsCo;
        private static Coroutine SetNavModeFromExpCo;

        private static void SetABExperiments( string uId ) {
            // An empty key or missing table leaves the previous results untouched.
            if( String.IsNullOrEmpty( uId ) || Features.tABexperiment == null ) {
                return;
            }

            int sum = 0;
            // Each character is read as one hex digit, e.g. "a3" gives 10 + 3 = 13; any other
            // character makes Convert.ToInt32 throw FormatException.
            foreach( char c in uId ) {
                sum += Convert.ToInt32( c.ToString(), 16 );
            }

            expirements = new ABexperiment[ Features.tABexperiment.Count ];

            if( Features.tABexperiment != null && Features.tABexperiment.Count > 0 ) {
                int iEx = 0; // counter of expirements
                foreach( DictionaryEntry item in Features.tABexperiment ) { // parse abArr
                    string tempStr = item.Value.ToString();

                    expirements[ iEx ].name = item.Key.ToString();

                    // Each value is a comma list of "group.count" entries, e.g. "A.5,B.5".
                    string[] groupSplitted = tempStr.Split( ","[ 0 ] );
                    expirements[ iEx ].groups = new ExpGroup[ groupSplitted.Length ];
                    int BucketsDivider = 0;
                    for( int k = 0; k < groupSplitted.Length; k++ ) { // parse groups in id

                        expirements[ iEx ].groups[ k ].name =
                            groupSplitted[ k ].Split( "."[ 0 ] )[ 0 ];

                        int bucketsValue;
                        // An entry without a '.' makes index [1] throw; a non-numeric count parses
                        // as 0, giving the group no buckets.
                        int.TryParse( groupSplitted[ k ].Split( "."[ 0 ] )[ 1 ],
                            out bucketsValue );

                        expirements[ iEx ].groups[ k ].bucketsCount = bucketsValue;
                        BucketsDivider += bucketsValue;
                    }

                    expirements[ iEx ].bucketsTotal = BucketsDivider;

                    // The bucket is the key sum modulo the total;
                    // e.g. sum 37, total 16 gives bucket 5.
                    expirements[ iEx ].userBucketNum = BucketsDivider > 0 ? sum % BucketsDivider : sum;
                    int userBucket = BucketsDivider > 0 ? sum % BucketsDivider : sum;
                    expirements[ iEx ].userBucketNum =
                        userBucket; // stab from algorithm

                    int totalBucketCounter = 0;
                    int totalBucketFreeCounter = 0;
                    // With "A.5,B.5" and sum 37 the bucket is 7; A covers 0-4 and B 5-9, so
                    // exposure is "B". If no range holds the bucket, as when the total is 0,
                    // exposure stays null.
                    for( int k = 0; k < groupSplitted.Length; k++ ) { //! free and exposure selector
                        if( userBucket >= totalBucketFreeCounter && userBucket < ( totalBucketFreeCounter
                            + expirements[ iEx ].groups[ k ].bucketsCount ) ) {
                            expirements[ iEx ].exposure = expirements[ iEx ].groups[ k ].name; // exposure
                            break;
                        }

                        totalBucketFreeCounter += expirements[ iEx ].groups[ k ].bucketsCount;
                    }

                    iEx++;
                }
            }

            abExpBucket = String.Empty;
            abExpExposure = String.Empty;
            if( expirements != null && expirements.Length > 0 ) { // export to stats
                for( int e = 0; e < expirements.Length; e++ ) {
                    // Users placed in a group named "free" are left out of both summaries.
                    if( expirements[ e ].exposure != "free" ) {
                        string str = string.Concat( "/", expirements[ e ].bucketsTotal.ToString(), ", " );
                        // Every experiment uses the same sum, so equal totals give equal buckets;
                        // one "bucket/total" entry per total loses nothing.
                        if( abExpBucket.IndexOf( str ) == -1 ) {
                            abExpBucket += expirements[ e ].userBucketNum + str;
                        }

                        abExpExposure += expirements[ e ].name + "_" + expirements[ e ].exposure + ", ";
                    }
                }

                // Both strings gain entries together, so when one holds any entry both end in ",
                // ", which is cut here.
                if( abExpBucket.Length > 1 ) {
                    abExpBucket = abExpBucket.Remove( abExpBucket.Length - 2, 2 );
                    abExpExposure = abExpExposure.Remove( abExpExposure.Length - 2, 2 );
                }
            }
        }
        // first trying to set up exp
        public static void SetABtestingExperiments() {
            if( AppConfig.disableABtest ) {
                return;
            }

            if( SetABtestingExperimentsCo == null ) {
                SetABtestingExperimentsCo
                    = mainScript.StartCoroutine( SetABtestingExperimentsIe() );
            }
        }

        private static IEnumerator SetABtestingExperimentsIe() {
            // The loop test increments j, so a break on check n leaves j at n and a timeout leaves
            // it at 301. j < loopLimit therefore holds only for a break within the first 299
            // checks.
            int loopLimit = 300; // up to 300 frames wait uid and tABexperiment
            int j = 0;
            while( j++ < loopLimit ) {
                if( !String.IsNullOrEmpty( Account.Current.SessionKey ) &&
                    Features.tABexperiment != null ) {
                    break;
                }
                yield return null;
            }

            if( j < loopLimit ) {
                string uid = Account.Current.SessionKey;
                if( !String.IsNullOrEmpty( uid ) ) {
                    SetABExperiments( uid );
                }
            }
            SetABtestingExperimentsCo = null;
        }

        public static void TrySetNavModeFromExp() {
            if( SetNavModeFromExpCo == null ) {
                SetNavModeFromExpCo = mainScript.StartCoroutine( TrySetNavModeFromExpIe() );
            }
        }

        private static IEnumerator TrySetNavModeFromExpIe() { // after MS init
            bool isNaviModeWasChangedFromExp = false;
            // Same counting as above: only a flag seen within the first 99 checks leads to the
            // reset.
            int loopLimit = 100; // up to 100 frames wait for navi mode change
            int j = 0;
            while( j++ < loopLimit ) {
                if( isNaviModeWasChangedFromExp || isNaviModeChanged ) {
                    break;
                }
                yield return null;
            }

            if( j < loopLimit ) {
                isNaviModeChanged = false;
            }
            SetNavModeFromExpCo = null;
        }
    }
}
