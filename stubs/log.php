<?php // Stand-in for the log server's log.php: appends each line to stubs/log-lines.txt and answers with the session.
$session = isset($_GET['session']) && $_GET['session'] !== '' ? $_GET['session'] : uniqid();
$line = $session . "\t" . $_GET['computer'] . "\t" . $_GET['application'] . "\t" . $_GET['message'] . "\n";
file_put_contents(__DIR__ . '/log-lines.txt', $line, FILE_APPEND | LOCK_EX);
echo $session;
