INSERT INTO tblDamAssetTracking (ContentLink, LanguageBranchID, DamAssetID, DamAssetTrackingID)
VALUES (@contentLink, @languageBranchId, @damAssetId, @damAssetTrackingId)
