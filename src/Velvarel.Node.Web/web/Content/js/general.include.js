// General page: the device's roles and its customer.
function handleDeviceTypeChange() {
    var contribute = $('#IsStorageNode').is(':checked');
    determineContributionFolderStatus(contribute ? 'Contribute' : 'Sync');
}

// A new contribution role needs a folder (and an amount) first: the button says where it leads.
function determineContributionFolderStatus(deviceType) {
    var contribute = /Contribute/.test(deviceType);
    var needsFolder = contribute && !fragmentStorePath;
    var needsPledge = contribute && committedStorageQuota == 0;
    $('#IsContributionFolderRequired').val(!isOobe && needsFolder ? 'True' : 'False');
    $('#IsContributionPledgeRequired').val(!isOobe && needsPledge ? 'True' : 'False');
    if (isOobe) return;
    $(submitButtonId).val(needsFolder ? contributionButtonText : needsPledge ? contributionAmountButtonText : currentButtonText);
}

// "Create new" shows the new customer's fields, whose name is then required.
function handleCustomerChange() {
    var isNew = $('#CustomerIdString').val() === 'new';
    $('#newCustomer').toggle(isNew);
    $('#NewCustomerName').rules(isNew ? 'add' : 'remove', 'required');
}
