// Stands in for Plukit.Base.RateLimiter (the maker's base library): a token bucket that limits how
// many packets / chunk requests / chunk sends go out. Configured from a blob:
//   "burst": bucket size (default 1), "rate": tokens added per second (default 0, so only
//   Refund returns tokens, which makes an "outstanding requests" limit).
// Written from the callers in src/.
using System;

namespace Plukit.Base
{
	public sealed class RateLimiter
	{
		private readonly double _burst;
		private readonly double _rate;
		private double _tokens;
		private Timestep _last;

		public RateLimiter(Blob config)
		{
			_burst = Math.Max(1.0, config.GetDouble("burst", 1.0));
			_rate = Math.Max(0.0, config.GetDouble("rate", 0.0));
			_tokens = _burst;
		}

		/// <summary>Adds the tokens earned since the last update.</summary>
		public void Update(Timestep now)
		{
			if (!_last.IsNull() && now > _last) {
				_tokens = Math.Min(_burst, _tokens + _rate * (now - _last) / Timestep.UnitsPerSecond);
			}
			_last = now;
		}

		/// <summary>True when a token is available.</summary>
		public bool Check()
		{
			return _tokens >= 1.0;
		}

		/// <summary>Takes a token; false (and nothing taken) when none is available.</summary>
		public bool Use()
		{
			if (_tokens < 1.0) return false;
			_tokens -= 1.0;
			return true;
		}

		/// <summary>Gives back a token taken by Use.</summary>
		public void Refund()
		{
			_tokens = Math.Min(_burst, _tokens + 1.0);
		}
	}
}
