/*
 * Database copy states with explicit, non-contiguous numbers; 1, 2 and 10 have no member, so
 * casting 10 to CopyStatus prints as "10".
 */
namespace ZalteTra {
   public enum CopyStatus {
      Unknown = 0,
      Failed = 3,
      Seeding = 4,
      Suspended = 5,
      Healthy = 6,
      ServiceDown = 7,
      Initializing = 8,
      Resynchronizing = 9,
      Mounted = 11,
      Dismounted = 12,
      Mounting = 13,
      Dismounting = 14,
      DisconnectedAndHealthy = 15,
      FailedAndSuspended = 16,
      DisconnectedAndResynchronizing = 17,
      NonExchangeReplication = 18,
      SeedingSource = 19,
      Misconfigured = 20,
   }
}
