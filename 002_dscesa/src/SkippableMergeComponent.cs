/*
 * Merge steps that can be skipped, numbered 0 to 6 in a fixed order.
 */
namespace ZalteTra {
   public enum SkippableMergeComponent {
      FolderRules = 0,
      FolderACLs = 1,
      InitialConnectionValidation = 2,
      StorageProviderForSource = 3,
      FailOnFirstBadItem = 4,
      ContentVerification = 5,
      KnownCorruptions = 6,
   }
}
