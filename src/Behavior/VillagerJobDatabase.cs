/*
 * Holds the weighted job-item and workplace-tool entries, each with an optional global gate, and
 * the database of villager jobs. The database parses every ".villagerjob" asset on the worker and
 * registers each job by code, rejecting duplicates. Its lookups return null for empty or unknown
 * codes, and it can pick a job uniformly at random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Behavior
{
	public class VillagerJobItem
	{
		public Blob ItemBlob;
		public float Weight = 1f;
		public string GlobalGate;
		public bool GlobalValue;

		public void Load(Blob blob)
		{
			// Cloning keeps the item blob valid after VillagerJobDatabase deallocates the whole
			// file blob once the job is built.
			ItemBlob = blob.Clone();
			Weight = (float)blob.GetDouble("weight", 1);
			GlobalGate = blob.GetString("globalGate", "");
			// globalValue is required only when a gate is set; otherwise GlobalValue stays false.
			if(!GlobalGate.IsNullOrEmpty()) GlobalValue = blob.GetBool("globalValue");
		}
	}

	public class VillagerJobWorkPlaceTool
	{
		public string TileCode;
		/// <summary>
		/// Has no initializer, so the string shorthand in VillagerJob sets the weight to 1
		/// explicitly.
		/// </summary>
		public float Weight;
		public string GlobalGate;
		public bool GlobalValue;

		public void Load(Blob blob)
		{
			TileCode = blob.GetString("tool");
			Weight = (float)blob.GetDouble("weight", 1);
			GlobalGate = blob.GetString("globalGate", "");
			if (!GlobalGate.IsNullOrEmpty()) GlobalValue = blob.GetBool("globalValue");
		}
	}

	public class VillagerJobDatabase
	{
		private readonly Dictionary<string, VillagerJob> _jobs = new Dictionary<string, VillagerJob>();

		public void Initialize()
		{
			IEnumerable<string> files = GameContext.AssetBundleManager.FindByExtension(".villagerjob");

			var futures = new List<Future<VillagerJob>>();

			foreach (string file in files)
			{
				var fileCapture = file;
				futures.Add(GameContext.Worker.Execute(() =>
					{
					try
					{
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						var job = new VillagerJob(blob);
						Blob.Deallocate(ref blob);
						return job;
					}
					catch (Exception e)
					{
						throw new ContentBuildException("Exception while reading villager job file: ", fileCapture, e);
					}
				}));
			}

			foreach (var future in futures)
			{
				GameContext.Worker.PumpWhileWaiting(future);
				var job = future.Result();
				var jobCode = job.Code;
				// A duplicate code throws, leaving earlier jobs registered.
				if (_jobs.ContainsKey(jobCode))
					throw new Exception("A villager job with code: '" + jobCode + "' has already been registered");
				_jobs.Add(jobCode, job);
			}
		}

        public void Deinitialize()
        {
            foreach (var job in _jobs)
            {
                job.Value.Dispose();
            }

            _jobs.Clear();
        }
        /// <summary>
        /// Returns null for null, empty or unknown codes, where VillagerDefinitionDatabase.Get
        /// throws instead.
        /// </summary>
        public VillagerJob Get(string code)
        {
            if(code.IsNullOrEmpty()) return null;
            VillagerJob job;
            if (_jobs.TryGetValue(code, out job))
                return job;
            else return null;
        }

		/// <summary>
		/// Picks a uniform index into the dictionary's enumeration order and walks to it with
		/// ElementAt.
		/// </summary>
		public VillagerJob GenerateRandomJob()
		{
			return _jobs.ElementAt(GameContext.RandomSource.Next(_jobs.Count)).Value;
		}
	}
}
