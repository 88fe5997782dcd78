SELECT ContentLink, LanguageBranchID, DamAssetID, DamAssetTrackingID
FROM tblDamAssetTracking
