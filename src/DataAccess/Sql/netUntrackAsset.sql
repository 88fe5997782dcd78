DELETE FROM tblDamAssetTracking
WHERE DamAssetTrackingID = @damAssetTrackingId
