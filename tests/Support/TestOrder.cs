// Several areas' tests set process-wide state (GODOT_USER_DATA_DIR, project settings, the asset
// registry), so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
