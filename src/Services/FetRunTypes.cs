/*
 * Carries the outcome of one solver run, including statistics, live progress and the seed it used,
 * and builds per-worker random seeds that are passed to the engine as command-line arguments.
 */
using System;
using Zensalix.Models;

namespace Zensalix.Services
{
    public sealed class FetRunResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ResultDirectory { get; set; } = string.Empty;
        public int WorkerIndex { get; set; }
        public FetRunStatistics Statistics { get; set; }
        public FetLiveProgress LiveProgress { get; set; }
        public FetRandomSeed UsedSeed { get; set; }
    }

    /// <summary>Worker-specific Fet random seed.</summary>
    public sealed class FetRandomSeed
    {
        public uint S10 { get; set; }
        public uint S11 { get; set; }
        public uint S12 { get; set; }
        public uint S20 { get; set; }
        public uint S21 { get; set; }
        public uint S22 { get; set; }

        /// <summary>
        /// Mixes the tick count, the worker index, a GUID hash and the UTC ticks so that workers
        /// started together get different streams. The first value of each group is drawn nonzero,
        /// which keeps each group from being all zero.
        /// </summary>
        public static FetRandomSeed Create(int workerIndex)
        {
            const uint s10Max = 4294967086u;
            const uint s20Max = 4294944442u;
            var rng = new Random(unchecked(
                Environment.TickCount * 397 ^
                (workerIndex + 1) * 7919 ^
                Guid.NewGuid().GetHashCode() ^
                (int)(DateTime.UtcNow.Ticks & 0x7fffffff)));
            var seed = new FetRandomSeed
            {
                S10 = NextNonZeroGroup(rng, s10Max),
                S11 = NextUInt(rng, s10Max),
                S12 = NextUInt(rng, s10Max),
                S20 = NextNonZeroGroup(rng, s20Max),
                S21 = NextUInt(rng, s20Max),
                S22 = NextUInt(rng, s20Max),
            };
            if (seed.S10 == 0 && seed.S11 == 0 && seed.S12 == 0)
                seed.S10 = (uint)(workerIndex + 1);
            if (seed.S20 == 0 && seed.S21 == 0 && seed.S22 == 0)
                seed.S20 = (uint)(workerIndex + 1);
            // S12 is shifted by the worker index and the low tick bits, then reduced modulo s10Max
            // so it stays inside its group's bound.
            seed.S12 = (uint)((int)seed.S12 + workerIndex * 104729 + (Environment.TickCount & 0xFFFF))
                % s10Max;
            if (seed.S10 == 0 && seed.S11 == 0 && seed.S12 == 0)
                seed.S12 = 1;
            return seed;
        }

        public string ToCliArguments() =>
            $"--randomseeds10={S10} --randomseeds11={S11} --randomseeds12={S12} " +
            $"--randomseeds20={S20} --randomseeds21={S21} --randomseeds22={S22}";

        private static uint NextUInt(Random rng, uint maxInclusive)
        {
            // For bounds at or above int.MaxValue, the draw is capped to 0 through int.MaxValue -
            // 1.
            int max = maxInclusive >= int.MaxValue ? int.MaxValue : (int)(maxInclusive + 1);
            return max <= 1 ? 0u : (uint)rng.Next(max);
        }

        private static uint NextNonZeroGroup(Random rng, uint maxInclusive)
        {
            uint value = NextUInt(rng, maxInclusive);
            return value == 0 ? 1u : value;
        }
    }
}
