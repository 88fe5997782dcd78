SELECT COUNT(1) FROM tblDamAssetTracking
WHERE ContentLink = @contentLink AND LanguageBranchID = @languageBranchId AND DamAssetID = @damAssetId
