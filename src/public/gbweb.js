// Page scripts that the HTML written by the code-behind calls.
function EditPop(url, name) {
	window.open(url, name, 'width=640,height=600,scrollbars=yes,resizable=yes');
}

function EditPop2(url, name) {
	window.open(url, name, 'width=800,height=600,scrollbars=yes,resizable=yes');
}

// After Record or Cancel in a popup: reload the page that opened it, close the popup.
function reloadAndClose() {
	if (window.opener && !window.opener.closed)
		window.opener.location.reload();
	window.close();
}

// The header box of the search results ticks every row box (named item<OID>).
function SelectAllCheckboxes(box) {
	var inputs = box.form.getElementsByTagName('input');
	for (var i = 0; i < inputs.length; i++)
		if (inputs[i].type == 'checkbox' && inputs[i].name.indexOf('item') == 0)
			inputs[i].checked = box.checked;
}
